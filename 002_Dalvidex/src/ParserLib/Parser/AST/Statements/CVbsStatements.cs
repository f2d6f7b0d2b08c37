using System;
using System.Collections.Generic;
using System.Globalization;
using ParserLib.Interfaces;

namespace ParserLib.Parser.AST.Statements
{
    /// <summary>
    /// A call used as a statement: "Foo a, b", "obj.Method a" or "Foo(a)".
    /// </summary>
    public class CVbsCallStatement : ExecuteItem
    {
        private CVbsExpression m_call;

        public CVbsCallStatement(CVbsExpression Call)
        {
            m_call = Call;
        }

        public override void Execute(CVbsFrame Frame)
        {
            m_call.Evaluate(Frame);
        }
    }

    /// <summary>
    /// "x = value", "a(i) = value", "obj.Prop = value" and their Set forms. Inside a Function,
    /// assigning to its name sets the return value. A name nobody declared becomes a variable
    /// of the current scope; a property is written through the owner's property manager.
    /// </summary>
    public class CVbsAssignStatement : ExecuteItem
    {
        private CVbsExpression m_target;
        private CVbsExpression m_value;

        public CVbsAssignStatement(CVbsExpression Target, CVbsExpression Value)
        {
            m_target = Target;
            m_value = Value;
        }

        public override void Execute(CVbsFrame Frame)
        {
            object value = m_value.Evaluate(Frame);
            Assign(Frame, m_target, value);
        }

        public static void Assign(CVbsFrame Frame, CVbsExpression Target, object Value)
        {
            IScriptRuntime rt = Frame.Runtime;
            CVbsNameExpr name = Target as CVbsNameExpr;
            if (name != null)
            {
                object[] args = CVbsExpression.EvaluateArgs(Frame, name.Args);
                if (args == null && Frame.Definition != null && Frame.Definition.IsFunction
                    && string.Equals(Frame.Definition.Name, name.Name, StringComparison.OrdinalIgnoreCase))
                {
                    Frame.ReturnValue = Value;
                    return;
                }
                IRuntimeObject item = rt.GetNamedItem(name.Name, ItemPurpose.ITEM_PURPOSE_ASSIGN);
                if (item == null && args == null)
                {
                    rt.AddVariable(name.Name, null);
                    item = rt.GetNamedItem(name.Name, ItemPurpose.ITEM_PURPOSE_ASSIGN);
                }
                IAssignable dest = item as IAssignable;
                if (dest == null)
                    throw new CDalvidexScriptException("Illegal assignment: '" + name.Name + "'", 501, rt.CurrentCodeLine);
                if (args == null || args.Length == 0)
                    dest.AssignValue(Value);
                else
                    dest.AssignValue(Value, CVbsExpression.ToIndexes(args, rt));
                return;
            }
            CVbsMemberExpr member = Target as CVbsMemberExpr;
            if (member != null)
            {
                IRuntimeObject obj = member.EvaluateTarget(Frame);
                object[] args = CVbsExpression.EvaluateArgs(Frame, member.Args);
                IAssignable pm = obj.GetPropertyManager(member.Member, args) as IAssignable;
                if (pm != null)
                {
                    pm.AssignValue(Value);
                    return;
                }
                var setArgs = new object[(args == null ? 0 : args.Length) + 1];
                if (args != null) args.CopyTo(setArgs, 0);
                setArgs[setArgs.Length - 1] = Value;
                obj.Invoke(member.Member, InvokeType.INVOKE_TYPE_PROPERTY_SET, setArgs);
                return;
            }
            throw new CDalvidexScriptException("Illegal assignment", 501, rt.CurrentCodeLine);
        }
    }

    /// <summary>
    /// "Dim a, b(4), c(2, 3)": each bound n gives n + 1 elements.
    /// </summary>
    public class CVbsDimStatement : ExecuteItem
    {
        private List<KeyValuePair<string, List<CVbsExpression>>> m_lstVars;

        public CVbsDimStatement(List<KeyValuePair<string, List<CVbsExpression>>> Vars)
        {
            m_lstVars = Vars;
        }

        public override void Execute(CVbsFrame Frame)
        {
            foreach (var kvp in m_lstVars)
            {
                int[] dims = null;
                if (kvp.Value != null && kvp.Value.Count > 0)
                {
                    dims = CVbsExpression.ToIndexes(CVbsExpression.EvaluateArgs(Frame, kvp.Value), Frame.Runtime);
                    for (int i = 0; i < dims.Length; i++) dims[i]++;
                }
                Frame.Runtime.AddVariable(kvp.Key, dims);
            }
        }
    }

    /// <summary>
    /// If / ElseIf / Else: the block of the first true condition runs, else the Else block.
    /// </summary>
    public class CVbsIfStatement : ExecuteItem
    {
        private List<KeyValuePair<CVbsExpression, CVbsBlock>> m_lstBranches = new List<KeyValuePair<CVbsExpression, CVbsBlock>>();

        public CVbsBlock ElseBlock { get; set; }

        public void AddBranch(CVbsExpression Condition, CVbsBlock Block)
        {
            m_lstBranches.Add(new KeyValuePair<CVbsExpression, CVbsBlock>(Condition, Block));
        }

        public override void Execute(CVbsFrame Frame)
        {
            foreach (var kvp in m_lstBranches)
            {
                if (CVbsExpression.ToBool(kvp.Key.Evaluate(Frame), Frame.Runtime))
                {
                    kvp.Value.Execute(Frame);
                    return;
                }
            }
            if (ElseBlock != null)
                ElseBlock.Execute(Frame);
        }
    }

    /// <summary>
    /// Select Case: the first Case with a value equal (runtime "=") to the selector runs.
    /// </summary>
    public class CVbsSelectStatement : ExecuteItem
    {
        private CVbsExpression m_selector;
        private List<KeyValuePair<List<CVbsExpression>, CVbsBlock>> m_lstCases = new List<KeyValuePair<List<CVbsExpression>, CVbsBlock>>();

        public CVbsSelectStatement(CVbsExpression Selector)
        {
            m_selector = Selector;
        }

        public CVbsBlock ElseBlock { get; set; }

        public void AddCase(List<CVbsExpression> Values, CVbsBlock Block)
        {
            m_lstCases.Add(new KeyValuePair<List<CVbsExpression>, CVbsBlock>(Values, Block));
        }

        public override void Execute(CVbsFrame Frame)
        {
            object sel = m_selector.Evaluate(Frame);
            foreach (var kvp in m_lstCases)
            {
                foreach (var expr in kvp.Key)
                {
                    if (CVbsExpression.ToBool(CVbsExpression.RunOperator(Frame, "=", sel, expr.Evaluate(Frame)), Frame.Runtime))
                    {
                        kvp.Value.Execute(Frame);
                        return;
                    }
                }
            }
            if (ElseBlock != null)
                ElseBlock.Execute(Frame);
        }
    }

    /// <summary>
    /// Do [While|Until c] ... Loop [While|Until c], and While c ... Wend (a Do While loop).
    /// </summary>
    public class CVbsDoStatement : ExecuteItem
    {
        private CVbsLoopBody m_loop;

        public CVbsDoStatement()
        {
            m_loop = new CVbsLoopBody(this);
        }

        public CVbsExpression Condition { get; set; }

        public bool Until { get; set; }

        public bool TestAtEnd { get; set; }

        public CVbsBlock Body { get { return m_loop.Body; } set { m_loop.Body = value; } }

        private bool Test(CVbsFrame Frame)
        {
            if (Condition == null) return true;
            bool b = CVbsExpression.ToBool(Condition.Evaluate(Frame), Frame.Runtime);
            return Until ? !b : b;
        }

        public override void Execute(CVbsFrame Frame)
        {
            while (true)
            {
                if (!TestAtEnd && !Test(Frame)) return;
                if (!m_loop.Run(Frame)) return;
                Frame.Runtime.CurrentCodeLine = Line;
                if (TestAtEnd && !Test(Frame)) return;
            }
        }
    }

    /// <summary>
    /// For v = a To b [Step s] ... Next. The bounds and step are read once; integer bounds
    /// keep an integer counter.
    /// </summary>
    public class CVbsForStatement : ExecuteItem
    {
        private CVbsLoopBody m_loop;

        public CVbsForStatement(CVbsNameExpr Counter, CVbsExpression From, CVbsExpression To, CVbsExpression Step)
        {
            m_loop = new CVbsLoopBody(this);
            this.Counter = Counter;
            this.From = From;
            this.To = To;
            this.Step = Step;
        }

        public CVbsNameExpr Counter { get; private set; }
        public CVbsExpression From { get; private set; }
        public CVbsExpression To { get; private set; }
        public CVbsExpression Step { get; private set; }

        public CVbsBlock Body { get { return m_loop.Body; } set { m_loop.Body = value; } }

        public override void Execute(CVbsFrame Frame)
        {
            object from = From.Evaluate(Frame);
            object to = To.Evaluate(Frame);
            object step = Step != null ? Step.Evaluate(Frame) : 1;
            bool bInt = IsInteger(from) && IsInteger(to) && IsInteger(step);
            double dFrom = ToDouble(from, Frame), dTo = ToDouble(to, Frame), dStep = ToDouble(step, Frame);
            for (double d = dFrom; dStep >= 0 ? d <= dTo : d >= dTo; d += dStep)
            {
                CVbsAssignStatement.Assign(Frame, Counter, bInt ? (object)(int)d : d);
                if (!m_loop.Run(Frame)) return;
                Frame.Runtime.CurrentCodeLine = Line;
                object cur = Counter.Evaluate(Frame);
                d = ToDouble(cur, Frame);
                if (dStep == 0) return;
            }
        }

        private static bool IsInteger(object o)
        {
            return o is int || o is short || o is byte || o is long;
        }

        private static double ToDouble(object o, CVbsFrame Frame)
        {
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch (Exception) { throw new CDalvidexScriptException("Type mismatch in For", 13, Frame.Runtime.CurrentCodeLine); }
        }
    }

    /// <summary>
    /// The body of a loop and its break handling: "Exit For/Do/While" makes the loop the
    /// scope's break target and signals; the loop that is the target ends the signal and stops,
    /// any other signal (or an Exit Function) stops the loop and goes on up.
    /// </summary>
    public class CVbsLoopBody
    {
        private ExecuteItem m_owner;

        public CVbsLoopBody(ExecuteItem Owner)
        {
            m_owner = Owner;
        }

        public CVbsBlock Body { get; set; }

        public bool Run(CVbsFrame Frame)
        {
            Body.Execute(Frame);
            IRuntimeScope scope = Frame.Runtime.CurrentScope;
            if (scope.BreakSignaled)
            {
                if (scope.BreakTarget == m_owner) scope.BreakEnd();
                return false;
            }
            return !scope.ExitSignaled;
        }
    }

    /// <summary>
    /// Exit For/Do/While (Target is the loop) and Exit Function/Sub (Target is the definition,
    /// null at the script's top level).
    /// </summary>
    public class CVbsExitStatement : ExecuteItem
    {
        private bool m_bLoop;
        private ExecuteItem m_target;

        public CVbsExitStatement(bool IsLoop, ExecuteItem Target)
        {
            m_bLoop = IsLoop;
            m_target = Target;
        }

        public override void Execute(CVbsFrame Frame)
        {
            IRuntimeScope scope = Frame.Runtime.CurrentScope;
            if (m_bLoop)
            {
                scope.SetBreakTarget(m_target);
                scope.BreakInit();
            }
            else
            {
                scope.SetExitTarget(m_target);
                scope.Exit();
            }
        }
    }

    /// <summary>
    /// Return [value]: sets the function's value and leaves it.
    /// </summary>
    public class CVbsReturnStatement : ExecuteItem
    {
        private CVbsExpression m_value;

        public CVbsReturnStatement(CVbsExpression Value)
        {
            m_value = Value;
        }

        public override void Execute(CVbsFrame Frame)
        {
            if (m_value != null)
                Frame.ReturnValue = m_value.Evaluate(Frame);
            IRuntimeScope scope = Frame.Runtime.CurrentScope;
            scope.SetExitTarget(Frame.Definition);
            scope.Exit();
        }
    }

    /// <summary>
    /// On Error Resume Next (Label null, ResumeNext true), On Error GoTo 0 (both unset) and
    /// On Error GoTo label.
    /// </summary>
    public class CVbsOnErrorStatement : ExecuteItem
    {
        private bool m_bResumeNext;
        private string m_strLabel;

        public CVbsOnErrorStatement(bool ResumeNext, string Label)
        {
            m_bResumeNext = ResumeNext;
            m_strLabel = Label;
        }

        public override void Execute(CVbsFrame Frame)
        {
            IRuntimeScope scope = Frame.Runtime.CurrentScope;
            if (m_bResumeNext) scope.ActivateErrorCheck();
            else scope.DeactivateErrorCheck();
            Frame.ErrorLabel = m_strLabel;
        }
    }

    /// <summary>
    /// Resume (the failed statement again), Resume Next (the one after it) and Resume label,
    /// from an On Error GoTo handler.
    /// </summary>
    public class CVbsResumeStatement : ExecuteItem
    {
        private bool m_bNext;
        private string m_strLabel;

        public CVbsResumeStatement(bool Next, string Label)
        {
            m_bNext = Next;
            m_strLabel = Label;
        }

        public override void Execute(CVbsFrame Frame)
        {
            if (Frame.ResumeBlock == null)
                throw new CDalvidexScriptException("Resume without error", 20, Frame.Runtime.CurrentCodeLine);
            CVbsBlock block = Frame.ResumeBlock;
            Frame.ResumeBlock = null;
            if (m_strLabel != null)
                throw new CVbsJump(m_strLabel);
            throw new CVbsJump(block, Frame.ResumeIndex + (m_bNext ? 1 : 0));
        }
    }

    public class CVbsGotoStatement : ExecuteItem
    {
        private string m_strLabel;

        public CVbsGotoStatement(string Label)
        {
            m_strLabel = Label;
        }

        public override void Execute(CVbsFrame Frame)
        {
            throw new CVbsJump(m_strLabel);
        }
    }
}
