/*
 * Holds one formal parameter's name, type and optional flag, fixed at construction, for the lists
 * that CDalvidexVBSTypeInfoHolder checks in SupportsParamCount.
 */
using ParserLib;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// One formal parameter of a script-visible method: noParam marks it optional.
    /// </summary>
    public class CDalvidexVBSParamInfoHolder : IRuntimeParameterInfo
    {
        private string m_strName;
        private RuntimeParameterType m_type;
        private bool m_bOptional;

        /// <summary>
        /// With noParam left out the parameter counts as required, so it raises the minimum
        /// argument count by one.
        /// </summary>
        public CDalvidexVBSParamInfoHolder(string Name, RuntimeParameterType Type, bool noParam = false)
        {
            m_strName = Name;
            m_type = Type;
            m_bOptional = noParam;
        }

        public string Name { get { return m_strName; } }

        public RuntimeParameterType Type { get { return m_type; } }

        public bool Optional { get { return m_bOptional; } }
    }
}
