using System;
using System.Collections.Generic;
using ParserLib.Interfaces;
using Dalvidex.Runtime.Core;

namespace ParserLib
{
    /// <summary>
    /// A sequence of statements. It runs them in order, publishing each one's line through the
    /// runtime, stops when the scope signals a break or an exit, resolves GoTo jumps to its own
    /// labels, and applies On Error Resume Next / On Error GoTo to the errors its statements
    /// raise.
    /// </summary>
    public class CVbsBlock : ExecuteItem
    {
        private List<ExecuteItem> m_lstItems = new List<ExecuteItem>();
        private Dictionary<string, int> m_lstLabels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public List<ExecuteItem> Items { get { return m_lstItems; } }

        public void Add(ExecuteItem Item)
        {
            m_lstItems.Add(Item);
        }

        public void AddLabel(string Label)
        {
            m_lstLabels[Label] = m_lstItems.Count;
        }

        public bool HasLabel(string Label)
        {
            return m_lstLabels.ContainsKey(Label);
        }

        public override void Execute(CVbsFrame Frame)
        {
            IScriptRuntime rt = Frame.Runtime;
            int i = 0;
            while (i < m_lstItems.Count)
            {
                ExecuteItem item = m_lstItems[i];
                rt.CurrentCodeLine = item.Line;
                try
                {
                    item.Execute(Frame);
                }
                catch (CVbsJump j)
                {
                    if (j.Block == this) { i = j.Index; continue; }
                    if (j.Label != null && m_lstLabels.TryGetValue(j.Label, out int nTarget)) { i = nTarget; continue; }
                    throw;
                }
                catch (Exception e)
                {
                    IRuntimeScope scope = rt.CurrentScope;
                    if (scope != null && scope.ErrorCheck)
                    {
                        RegisterError(rt, e);
                        i++;
                        continue;
                    }
                    // While a handler runs (ResumeBlock set) a new error is not handled again.
                    if (Frame.ErrorLabel != null && Frame.ResumeBlock == null && m_lstLabels.TryGetValue(Frame.ErrorLabel, out int nHandler))
                    {
                        RegisterError(rt, e);
                        Frame.ResumeBlock = this;
                        Frame.ResumeIndex = i;
                        i = nHandler;
                        continue;
                    }
                    throw;
                }
                IRuntimeScope cur = rt.CurrentScope;
                if (cur != null && (cur.BreakSignaled || cur.ExitSignaled))
                    return;
                i++;
            }
        }

        /// <summary>
        /// Codes: the exception's own code where it has one, 11 for a division by zero, -1 else.
        /// </summary>
        private static void RegisterError(IScriptRuntime Runtime, Exception e)
        {
            int nCode = -1;
            if (e is CDalvidexScriptException) nCode = ((CDalvidexScriptException)e).Code;
            else if (e is CDalvidexGenericException) nCode = ((CDalvidexGenericException)e).Code;
            else if (e is DivideByZeroException) nCode = 11;
            Runtime.RegisterError(nCode, e.Message);
        }
    }

    /// <summary>
    /// A jump raised by GoTo, On Error GoTo or Resume: to a label, or back to a statement of a
    /// block. The block that holds the target catches it.
    /// </summary>
    public class CVbsJump : Exception
    {
        public CVbsJump(string Label) : base("Label not defined: '" + Label + "'")
        {
            this.Label = Label;
        }

        public CVbsJump(CVbsBlock Block, int Index) : base("Resume without error")
        {
            this.Block = Block;
            this.Index = Index;
        }

        public string Label { get; private set; }

        public CVbsBlock Block { get; private set; }

        public int Index { get; private set; }
    }
}
