using System;
using ParserLib;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// A Function or Sub defined in a script, as the runtime hands it to the engine: each call
    /// runs the definition in a scope of its own, entered through the runtime and left again
    /// whatever the outcome.
    /// </summary>
    public class CDalvidexVBSUserFunction : IRuntimeObject
    {
        private string m_strName;
        private CVbsDefFuncSub m_def;
        private IScriptRuntime m_runtime;

        public CDalvidexVBSUserFunction(string Name, CVbsDefFuncSub Definition, IScriptRuntime Runtime)
        {
            m_strName = Name;
            m_def = Definition;
            m_runtime = Runtime;
        }

        public CVbsDefFuncSub Definition { get { return m_def; } }

        public string Name { get { return m_strName; } }

        public string DefaultMethod { get { return string.Empty; } }

        public IRuntimeScope Scope { get { return m_runtime.CurrentScope; } }

        public object Invoke(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CVbsScript script = m_runtime.CurrentScope != null ? m_runtime.CurrentScope.CurrentScript : null;
            // Leaving the scope clears the line; the caller's line is put back after the call.
            int nCallerLine = m_runtime.CurrentCodeLine;
            m_runtime.EnterScope(this);
            try
            {
                m_runtime.CurrentScope.CurrentScript = script ?? m_def.Script;
                return m_def.Call(m_runtime, FunctionParams);
            }
            finally
            {
                m_runtime.LeaveScope();
                m_runtime.CurrentCodeLine = nCallerLine;
            }
        }

        public IRuntimeTypeInfo GetTypeInfo(string ElementName)
        {
            return null;
        }

        public object GetPropertyManager(string PropertyName, object[] PropertyParams)
        {
            return null;
        }
    }
}
