using System;
using System.Collections.Generic;
using ParserLib;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// One VBScript scope: the global scope of a script context, or the scope of one call of a
    /// user function (Owner). It holds the named items (variables, formal parameters, host
    /// objects; names in any case), the break and exit signals the statements raise, and the
    /// On Error Resume Next flag.
    /// </summary>
    public class CDalvidexVBSRuntimeScope : IRuntimeScope, IDisposable
    {
        #region Members
        private IRuntimeObject m_owner;
        private bool m_bGlobal;
        private Dictionary<string, IRuntimeObject> m_lstItems = new Dictionary<string, IRuntimeObject>(StringComparer.OrdinalIgnoreCase);
        private bool m_bBreak;
        private bool m_bExit;
        private ExecuteItem m_breakTarget;
        private ExecuteItem m_exitTarget;
        private bool m_bErrorCheck;
        private int m_nCurrentLine = -1;
        private CVbsScript m_script;
        #endregion

        public CDalvidexVBSRuntimeScope(IRuntimeObject Owner, bool IsGlobal = false)
        {
            m_owner = Owner;
            m_bGlobal = IsGlobal;
        }

        #region IRuntimeScope
        public string Name { get { return m_owner != null ? m_owner.Name : (m_bGlobal ? "Global" : string.Empty); } }

        public IRuntimeObject Owner { get { return m_owner; } }

        public bool IsGlobal { get { return m_bGlobal; } }

        public bool BreakSignaled { get { return m_bBreak; } }

        public bool ExitSignaled { get { return m_bExit; } }

        public ExecuteItem BreakTarget { get { return m_breakTarget; } }

        public ExecuteItem ExitTarget { get { return m_exitTarget; } }

        public bool ErrorCheck { get { return m_bErrorCheck; } }

        public int CurrentCodeLine { get { return m_nCurrentLine; } set { m_nCurrentLine = value; } }

        public CVbsScript CurrentScript { get { return m_script; } set { m_script = value; } }

        public IRuntimeObject GetNamedItem(string ObjectName, ItemPurpose Purpose)
        {
            IRuntimeObject item;
            if (ObjectName != null && m_lstItems.TryGetValue(ObjectName, out item))
                return item;
            return null;
        }

        public void SetNamedItem(IRuntimeObject Item)
        {
            m_lstItems[Item.Name] = Item;
        }

        public void SetNamedItem(string ItemName, IRuntimeObject Item)
        {
            m_lstItems[ItemName] = Item;
        }

        public void AddFormalParameter(IRuntimeObject Item)
        {
            m_lstItems[Item.Name] = Item;
        }

        public void BreakInit()
        {
            m_bBreak = true;
        }

        public void BreakEnd()
        {
            m_bBreak = false;
            m_breakTarget = null;
        }

        public void SetBreakTarget(ExecuteItem Target)
        {
            m_breakTarget = Target;
        }

        public void Exit()
        {
            m_bExit = true;
        }

        public void SetExitTarget(ExecuteItem Target)
        {
            m_exitTarget = Target;
        }

        public void ExitComplete()
        {
            m_bExit = false;
            m_exitTarget = null;
        }

        public void ActivateErrorCheck()
        {
            m_bErrorCheck = true;
        }

        public void DeactivateErrorCheck()
        {
            m_bErrorCheck = false;
        }

        /// <summary>
        /// The names of the variables held here (host objects left out).
        /// </summary>
        public List<string> GetLocalVariables()
        {
            var res = new List<string>();
            foreach (var kvp in m_lstItems)
                if (kvp.Value is IVariable) res.Add(kvp.Key);
            return res;
        }
        #endregion

        /// <summary>
        /// Drops the references the scope holds; the host objects themselves are owned elsewhere.
        /// </summary>
        public void Dispose()
        {
            m_lstItems.Clear();
            m_breakTarget = null;
            m_exitTarget = null;
            m_script = null;
        }
    }
}
