using System;
using System.Collections.Generic;
using System.Threading;
using ParserLib.Interfaces;

namespace ParserLib
{
    /// <summary>
    /// A parsed script: the statements of its main body and its Function/Sub definitions, which
    /// the runtime finds by name (FindFunctionByName) when the script calls them.
    /// </summary>
    public class CVbsScript : IDisposable
    {
        private string m_strModule;
        private CVbsBlock m_mainBlock = new CVbsBlock();
        private Dictionary<string, CVbsDefFuncSub> m_lstFunctions = new Dictionary<string, CVbsDefFuncSub>(StringComparer.OrdinalIgnoreCase);
        private ManualResetEventSlim m_evtParsed = new ManualResetEventSlim(false);
        private bool m_bParseError;

        public CVbsScript(string ModuleName)
        {
            m_strModule = ModuleName;
        }

        public string ModuleName { get { return m_strModule; } }

        public CVbsBlock MainBlock { get { return m_mainBlock; } }

        public bool ParseComplete { get { return m_evtParsed.IsSet; } }

        public bool ParseError { get { return m_bParseError; } }

        public IEnumerable<ExecuteItem> Functions { get { return m_lstFunctions.Values; } }

        /// <summary>
        /// Marks the end of parsing, with or without an error, and releases the waiters.
        /// </summary>
        public void SetParseComplete(bool Error)
        {
            m_bParseError = Error;
            m_evtParsed.Set();
        }

        public void WaitParseComplete()
        {
            m_evtParsed.Wait();
        }

        /// <summary>
        /// False when a definition of that name is already there.
        /// </summary>
        public bool AddFunction(CVbsDefFuncSub Definition)
        {
            if (m_lstFunctions.ContainsKey(Definition.Name)) return false;
            m_lstFunctions[Definition.Name] = Definition;
            return true;
        }

        public CVbsDefFuncSub FindFunctionByName(string Name)
        {
            CVbsDefFuncSub def;
            if (Name != null && m_lstFunctions.TryGetValue(Name, out def))
                return def;
            return null;
        }

        /// <summary>
        /// Runs the main body in the runtime's current scope. Errors the script does not handle
        /// reach the caller; a Return or Exit at the top level ends the run.
        /// </summary>
        public void Execute(IScriptRuntime Runtime)
        {
            var frame = new CVbsFrame(Runtime, null);
            try
            {
                m_mainBlock.Execute(frame);
            }
            catch (CVbsJump j)
            {
                throw new CDalvidexScriptException(j.Message, 35, Runtime.CurrentCodeLine);
            }
            finally
            {
                IRuntimeScope scope = Runtime.CurrentScope;
                if (scope != null)
                {
                    if (scope.ExitSignaled) scope.ExitComplete();
                    if (scope.BreakSignaled) scope.BreakEnd();
                }
            }
        }

        public void Dispose()
        {
            m_lstFunctions.Clear();
            m_evtParsed.Dispose();
        }
    }
}
