using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Scripting;

namespace Dalvidex.Runtime.Core {
    /// <summary>
    /// Contexto de un script
    /// </summary>
    public class CScriptContext {
        /// <summary>
        /// The m object
        /// </summary>
        private CDalvidexDataObject m_object;
        /// <summary>
        /// The m coll
        /// </summary>
        private CDalvidexDataCollection m_coll;
        /// <summary>
        /// The m LST local includes
        /// </summary>
        private List<CDalvidexIncludeFileInfo> m_lstLocalIncludes;
        /// <summary>
        /// The m LST parameters
        /// </summary>
        private Dictionary<string, object> m_lstParams;

        /// <summary>
        /// Initializes a new instance of the <see cref="CScriptContext"/> class.
        /// </summary>
        /// <param name="Object">The object.</param>
        public CScriptContext(CDalvidexDataObject Object) {
            m_object = Object;
            m_lstLocalIncludes = new List<CDalvidexIncludeFileInfo>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CScriptContext"/> class.
        /// </summary>
        /// <param name="Collection">The collection.</param>
        public CScriptContext(CDalvidexDataCollection Collection) {
            m_coll = Collection;
            m_lstLocalIncludes = new List<CDalvidexIncludeFileInfo>();
        }


        /// <summary>
        /// Gets the object host.
        /// </summary>
        /// <value>
        /// The object host.
        /// </value>
        public CDalvidexDataObject ObjectHost {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_object;
            }
        }

        /// <summary>
        /// Gets the collection host.
        /// </summary>
        /// <value>
        /// The collection host.
        /// </value>
        public CDalvidexDataCollection CollectionHost {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_coll;
            }
        }

        /// <summary>
        /// Gets the local includes.
        /// </summary>
        /// <value>
        /// The local includes.
        /// </value>
        public List<CDalvidexIncludeFileInfo> LocalIncludes {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_lstLocalIncludes;
            }
        }

        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public Dictionary<string, object> Params {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_lstParams;
            }
        }

        /// <summary>
        /// Sets the parameter.
        /// </summary>
        /// <param name="ParamName">Name of the parameter.</param>
        /// <param name="ParamValue">The parameter value.</param>
        public void SetParam(string ParamName, object ParamValue) {
            if (CStringUtils.IsEmptyString(ParamName)) return;
            if (m_lstParams == null) m_lstParams = new Dictionary<string, object>();

            if (ParamValue != null) m_lstParams[ParamName] = ParamValue;
            else m_lstParams.Remove(ParamName);
        }

        /// <summary>
        /// Extracts the arguments.
        /// </summary>
        /// <param name="ActionNode">The action node.</param>
        /// <param name="Arguments">The arguments.</param>
        public void ExtractArguments(XmlNode ActionNode, object[] Arguments) {
            XmlNodeList qlParams = null;
            if (ActionNode != null) qlParams = ActionNode.SelectNodes("param", new XmlNodeList());
            int nMaxArgs = Arguments.Length;
            for (int nCur = 0; nCur < nMaxArgs; nCur++) {
                object oVal = Arguments[nCur];
                string sParamName = null;
                if (oVal is CDalvidexNameValuePair) {
                    CDalvidexNameValuePair nv = (CDalvidexNameValuePair)oVal;
                    sParamName = nv.Name;
                    oVal = nv.Value;
                }
                else {
                    if (qlParams != null) if (nCur < qlParams.count()) {
                        XmlNode node = qlParams.get(nCur);
                        sParamName = node.getAttrValue(Utils.PROP_ATTR_NAME);
                    }
                    if (CStringUtils.IsEmptyString(sParamName)) sParamName = string.Format("Param{0}", nCur + 1);
                }
                SetParam(sParamName, oVal);
            }


        }
    }
}
