/*
 * Exposes a script-callable object named "DalvidexReplica" whose one registered function, "start",
 * asks the owning UI application to start its replicator. The constructor starts a background task
 * that first builds the delegate table and then the type-info table, and sets a ready flag after
 * each one. GetTypeInfo and Invoke poll those flags before reading the tables, so a script call
 * made right after construction waits until the task has filled them. Property managers are
 * created on first request and cached under the lower-cased property name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalvidex.Ui.Core;
using Dalvidex.Ui.Common;
using ParserLib;
using Dalvidex.Runtime;
using ParserLib.Interfaces;
using Dalvidex.Runtime.Scripting;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.Data.Xml.Dom;
using Windows.UI.Xaml.Controls;
using Windows.UI.Popups;

namespace PriraDex.Dalvidex.Replication.Common
{
    internal class CDalvidexReplica : global::ParserLib.IRuntimeObject, IDisposable
    {
        // encargada de ejecutar el codigo representativo de CDalvidexReplica sobre Runtime
        protected CDalvidexWrtAppBase m_uiapp;
        protected IScriptRuntime m_runtime;
        protected CoreDispatcher m_dispatcher;
        protected System.Threading.AutoResetEvent m_evt = null;
        /// <summary>
        /// Case-insensitive map from function name to handler; it stays null until the background
        /// task finishes CreateMethodDelegates.
        /// </summary>
        protected Dictionary<String, LocalFunctionWrapper> m_delegates = null;
        protected Dictionary<String, IRuntimeTypeInfo> m_lstTypeInfoList = null;
        protected Dictionary<String, IRuntimePropertyManager> m_propManagers = null;
        /// <summary>
        /// Both flags are written only by the background task, and readers poll them instead of
        /// waiting on a handle.
        /// </summary>
        protected bool m_bTypeInfoReady = false;
        protected bool m_bMethodDelegatesReady = false;

        public CDalvidexReplica(IScriptRuntime Runtime, CDalvidexWrtAppBase UiApp)
        {
            if ((m_runtime = Runtime) == null)
                throw new InvalidOperationException("Cannot initialize object without a valid runtime");

            m_uiapp = UiApp;
            m_evt = new System.Threading.AutoResetEvent(false);
            m_propManagers = new Dictionary<string, IRuntimePropertyManager>();


            // The task is not awaited, so the constructor returns before either table exists. Both
            // builders catch their own exceptions, so the flags are set even if building fails.
            Task T1 = Task.Run(() =>
            {
                CreateMethodDelegates();
                // The flag is set only after m_delegates is assigned, so Invoke never sees the
                // flag before the table unless building it threw.
                m_bMethodDelegatesReady = true;
                CreateTypeInfoData();
                m_bTypeInfoReady = true;
            });

            // UiApp must not be null here because AppDispatcher is read from it directly, even
            // though other members tolerate a null m_uiapp.
            m_dispatcher = UiApp.AppDispatcher;
            System.Diagnostics.Debug.Assert(m_dispatcher != null);
        }

        protected virtual void CreateTypeInfoData()
        {
            try
            {
                    // Because the comparer ignores case, lower-casing the key below has no effect
                    // on lookups: "Start" and "start" find the same entry.
                    m_lstTypeInfoList = new Dictionary<string, IRuntimeTypeInfo>(StringComparer.OrdinalIgnoreCase);
                    CDalvidexVBSTypeInfoHolder tmpTypeInfo = null;
                    // Attach Start function
                    tmpTypeInfo = new CDalvidexVBSTypeInfoHolder("Start", RuntimeTypeInfoType.RTTI_FUNCTION);
                    m_lstTypeInfoList[tmpTypeInfo.Name.ToLower()] = tmpTypeInfo;
            }
            catch
            {
                // Do-nothing, anyway
            }
        }

        protected virtual void CreateMethodDelegates()
        {
            try
            {
                CDalvidexReplica curObj = this;
                Dictionary<String, LocalFunctionWrapper> tmpLocal = new Dictionary<string, LocalFunctionWrapper>(StringComparer.OrdinalIgnoreCase);
                // The handler ignores its name and parameters and always reports true, whether or
                // not an application was present to start.
                tmpLocal.Add("start", new LocalFunctionWrapper((String n, object[] p) => { if (m_uiapp != null) m_uiapp.StartReplicator(); return true; }));
                m_delegates = tmpLocal;
            }
            catch
            {
                // Do-nothing, anyway
            }
        }
 
        #region IRuntimeObject Members

        public String Name
        {
            get { return "DalvidexReplica"; }
        }

        public String DefaultMethod
        {
            get { return null; }
        }



        public IRuntimeScope Scope
        {
            get { return m_runtime.CurrentScope; }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // dispose of managed resources        
                if (m_evt != null)
                {
                    m_evt.Dispose();
                    m_evt = null;
                }
            }
        }
        #endregion


        public object GetPropertyManager(string PropertyName, object[] PropertyParams)
        {
            // m_propManagers uses the default case-sensitive comparer, so lower-casing the name
            // gives case-insensitive caching. Only the first call's PropertyParams are stored, and
            // later calls get the cached manager unchanged.
            if (m_propManagers.ContainsKey(PropertyName.ToLower()))
                return m_propManagers[PropertyName.ToLower()];

            // GetTypeInfo may block here until the background task has built the type-info table.
            CDalvidexVBSPropertyManager tmpManager = new CDalvidexVBSPropertyManager(PropertyName, this, m_runtime, this.GetTypeInfo(PropertyName));
            tmpManager.Parameters = PropertyParams;
            m_propManagers.Add(PropertyName.ToLower(), tmpManager);
            return tmpManager;

        }

        /// <summary>
        /// Permite obtener la información de los métodos y propiedades definidas en el objeto implementado. NOTA: El buscar la posición del elemento no debe ser sensible a las mayúsculas/minúsculas
        /// </summary>
        /// <param name="ElementName">El nombre del elemento</param>
        /// <returns>Un objeto IRuntimeTypeInfo que contiene la información del elemento. Si el elemento no es encontrado el método debe regresar un valor nulo (Nothing)</returns>
        public IRuntimeTypeInfo GetTypeInfo(string ElementName)
        {
            // Spins in one-unit waits until the constructor's task marks the type-info table
            // ready.
            while (!m_bTypeInfoReady)
                CDalvidexThreadingUtils.Wait(1);
            IRuntimeTypeInfo tmpTypeInfo;
            // On a miss, TryGetValue leaves tmpTypeInfo null, which is the documented not-found
            // result.
            m_lstTypeInfoList.TryGetValue(ElementName, out tmpTypeInfo);
            return tmpTypeInfo;
        }

        /// <summary>
        /// Ejecuta la propiedad, método o función especificada
        /// </summary>
        /// <param name="FunctionName">Nombre de la función</param>
        /// <param name="FunctionType">Tipo de invocación de la función</param>
        /// <param name="FunctionParams">Arreglo con los parámetros que serán enviados a la función</param>
        /// <returns></returns>
        ///
        public object Invoke(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            try
            {
                LocalFunctionWrapper func = null;
                while (!m_bMethodDelegatesReady)
                    CDalvidexThreadingUtils.Wait(1);

                // FunctionType is not used; lookup is by name alone and ignores case, for example
                // "START" resolves to the start handler.
                if (!m_delegates.TryGetValue(FunctionName, out func))
                    throw new CDalvidexScriptException("Unknown Function/Method/Property: '" + FunctionName + "'.", -1, m_runtime.CurrentCodeLine);
                return func(FunctionName, FunctionParams);
            }
            catch (Exception e)
            {
                // Every failure is rewrapped, including the unknown-name exception above, so the
                // message reads "VBS Runtime Error.Unknown Function/Method/Property: 'x'." with no
                // space after the prefix.
                throw new CDalvidexScriptException("VBS Runtime Error." + e.Message, -1, m_runtime.CurrentCodeLine);
            }
        }

        /// <summary>
        /// Does the same as the registered "start" delegate, but can be called directly without
        /// going through Invoke.
        /// </summary>
        public bool start()
        {
            if (m_uiapp != null) m_uiapp.StartReplicator();
            return true;
        }

    }
}
