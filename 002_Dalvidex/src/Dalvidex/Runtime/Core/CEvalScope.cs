namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// A named target for the actions of a data object (see CDalvidexDataObject.FindScopeObject).
    /// </summary>
    public class CEvalScope
    {
        private string m_strName;
        private CDalvidexDataObject m_target;

        public CEvalScope(string Name, CDalvidexDataObject Target)
        {
            m_strName = Name;
            m_target = Target;
        }

        public string Name { get { return m_strName; } }

        public CDalvidexDataObject Target { get { return m_target; } }
    }
}
