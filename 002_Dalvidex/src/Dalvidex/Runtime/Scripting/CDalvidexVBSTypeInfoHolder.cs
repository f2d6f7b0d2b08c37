using ParserLib;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// Type information of one script-visible member: a function or a property, with its
    /// parameters in call order.
    /// </summary>
    public class CDalvidexVBSTypeInfoHolder : IRuntimeTypeInfo
    {
        private string m_strName;
        private RuntimeTypeInfoType m_type;
        private CRuntimeParameterList m_lstParams = new CRuntimeParameterList();

        public CDalvidexVBSTypeInfoHolder(string Name, RuntimeTypeInfoType Type, params CDalvidexVBSParamInfoHolder[] Params)
        {
            m_strName = Name;
            m_type = Type;
            if (Params != null)
                m_lstParams.AddRange(Params);
        }

        public string Name { get { return m_strName; } }

        public RuntimeTypeInfoType Type { get { return m_type; } }

        public CRuntimeParameterList Parameters { get { return m_lstParams; } }

        public int ParamCount { get { return m_lstParams.Count; } }

        public void AddParam(string Name, RuntimeParameterType Type, bool Optional = false)
        {
            m_lstParams.Add(new CDalvidexVBSParamInfoHolder(Name, Type, Optional));
        }

        /// <summary>
        /// True when ParamCount covers every required parameter and no more than all of them.
        /// </summary>
        public bool SupportsParamCount(int ParamCount)
        {
            int nRequired = 0;
            foreach (var p in m_lstParams)
                if (!p.Optional) nRequired++;
            return ParamCount >= nRequired && ParamCount <= m_lstParams.Count;
        }
    }
}
