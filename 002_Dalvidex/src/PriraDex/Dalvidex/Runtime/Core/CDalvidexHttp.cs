/*
 * Script object "$http" that rejects every name passed to Invoke, so its real work happens in the
 * async post method. post sends an empty JSON body to a URL, then runs the success or the error
 * script callback with the response text. Before either callback runs, it creates a new javascript
 * context on the owner's application. Type info and property managers are taken from that
 * application, and the results are null when the owner has no application.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using ParserLib;
using ParserLib.Interfaces;
using Dalvidex.Runtime.Core;
using Dalvidex.Runtime.Scripting;
using Dalvidex.Ui.Common;
using Dalvidex.Ui.Core;
using Windows.Networking;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Jint.Native;

namespace PriraDex.Dalvidex.Runtime.Core
{
	internal class CDalvidexHttp : IRuntimeObject
	{
		private CDalvidexDataObject m_owner;
		public CDalvidexHttp(CDalvidexDataObject Owner) {
			m_owner = Owner;
		}

		public string Name { get { return "$http"; } }
		public string DefaultMethod { get { return "post"; } }

		/// <summary>
		/// Resolves to the current scope of the owner application's active script context, or null
		/// when the owner has no application.
		/// </summary>
		public IRuntimeScope Scope { get { return (m_owner.OwnerApp != null ? m_owner.OwnerApp.CurrentContext.CurrentScope : null); } }

		public object GetPropertyManager(string PropertyName, object[] PropertyParams) {
			// A new manager is built on every call; nothing is cached, unlike the replica object.
			CDalvidexVBSPropertyManager manager = new CDalvidexVBSPropertyManager(PropertyName, this, m_owner.OwnerApp, this.GetTypeInfo(PropertyName));
			manager.Parameters = PropertyParams;
			return manager;
		}

		public IRuntimeTypeInfo GetTypeInfo(string ElementName) {
			return m_owner.OwnerApp != null ? m_owner.OwnerApp.GetTypeInfo("CDalvidexHttp", ElementName) : null;
		}

		public object Invoke(string FunctionName, ParserLib.InvokeType FunctionType, object[] FunctionParams) {
			String fnct = FunctionName.ToLower();
			// Every name is rejected with code -92101, so no member can be reached through Invoke.
			throw new CDalvidexGenericException(-92101, String.Format("Función/método/propiedad {0} desconocida.", FunctionName));
		}

        public async Task post(string url, Func<JsValue, JsValue[], JsValue> success, Func<JsValue, JsValue[], JsValue> error)
        {
            // The using block spans both awaits and both callbacks, so the client is disposed only
            // after the chosen callback has run.
            using (var handler = new System.Net.Http.HttpClient())
            {
                handler.BaseAddress = new Uri(url);
                handler.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                handler.DefaultRequestHeaders.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("utf-8"));

                try
                {
                    var content = new StringContent("", System.Text.Encoding.UTF8, "application/json");

                    var response = await handler.PostAsync(url, content);
                    var result = await response.Content.ReadAsStringAsync();
                    // The context is created before the callbacks run, so CurrentContext on the
                    // next lines refers to this new javascript context.
                    m_owner.OwnerApp.CreateScriptContext("javascript", new CScriptContext(m_owner));
                    if (response.IsSuccessStatusCode)
                    {
                        // The response body is passed as the only element of the argument array.
                        m_owner.OwnerApp.CurrentContext.RunScript(success, m_owner, new string[] { result });
                    }
                    else
                    {
                        m_owner.OwnerApp.CurrentContext.RunScript(error, m_owner, new string[] { result });
                    }

                }
                catch (Exception ex)
                {
                    // This catch wraps the whole exchange, so a failure while creating the
                    // context, or an exception thrown by the success callback, also ends here with
                    // the fixed message.
                    m_owner.OwnerApp.CurrentContext.RunScript(error, m_owner, new string[] { "Could not connect to server" });
                }
            }
        }
    }
}
