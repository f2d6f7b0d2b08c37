using System;
using System.Collections.Generic;
using System.Globalization;
using ParserLib.Interfaces;
using Dalvidex.Runtime.Scripting;

namespace ParserLib.Parser
{
    /// <summary>
    /// An expression of a parsed script. Every operator and built-in function is resolved
    /// through the runtime (GetNamedItem) and run by the object it returns.
    /// </summary>
    public abstract class CVbsExpression
    {
        public int Line { get; set; }

        public abstract object Evaluate(CVbsFrame Frame);

        #region Shared helpers
        /// <summary>
        /// Runs an operator or built-in by name: the runtime resolves the name to the object that
        /// implements it (CDalvidexVBSRuntimeFunction for the built-in ones).
        /// </summary>
        public static object RunOperator(CVbsFrame Frame, string Operator, params object[] Args)
        {
            IRuntimeObject op = Frame.Runtime.GetNamedItem(Operator, ItemPurpose.ITEM_PURPOSE_EVAL);
            if (op == null)
                throw new CDalvidexScriptException("Unknown operator '" + Operator + "'", -1, Frame.Runtime.CurrentCodeLine);
            return op.Invoke(Operator, InvokeType.INVOKE_TYPE_METHOD, Args);
        }

        /// <summary>
        /// The truth of a condition: Empty/Null is False, numbers are True unless zero, strings
        /// "True"/"False" or numeric text.
        /// </summary>
        public static bool ToBool(object Value, IScriptRuntime Runtime)
        {
            if (Value == null || Value is DBNull) return false;
            if (Value is bool) return (bool)Value;
            if (Value is string)
            {
                bool b;
                double d;
                if (bool.TryParse(((string)Value).Trim(), out b)) return b;
                if (double.TryParse((string)Value, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d != 0;
                throw new CDalvidexScriptException("Type mismatch: '" + Value + "'", 13, Runtime.CurrentCodeLine);
            }
            if (Value is IConvertible)
                return Convert.ToDouble(Value, CultureInfo.InvariantCulture) != 0;
            throw new CDalvidexScriptException("Type mismatch", 13, Runtime.CurrentCodeLine);
        }

        public static object[] EvaluateArgs(CVbsFrame Frame, List<CVbsExpression> Args)
        {
            if (Args == null) return null;
            var res = new object[Args.Count];
            for (int i = 0; i < Args.Count; i++)
                res[i] = Args[i].Evaluate(Frame);
            return res;
        }

        public static int[] ToIndexes(object[] Args, IScriptRuntime Runtime)
        {
            var res = new int[Args.Length];
            for (int i = 0; i < Args.Length; i++)
            {
                try { res[i] = Convert.ToInt32(Args[i], CultureInfo.InvariantCulture); }
                catch (Exception) { throw new CDalvidexScriptException("Type mismatch in array index", 13, Runtime.CurrentCodeLine); }
            }
            return res;
        }

        /// <summary>
        /// Uses a named item: a variable gives its value (an array gives itself, so built-ins
        /// such as UBound get the variable), or its element when indexes follow; a script or
        /// built-in function is called; any other object is returned as it is, or has its
        /// default method called when arguments follow. Args is null when no parentheses
        /// followed the name.
        /// </summary>
        public static object UseItem(CVbsFrame Frame, string Name, IRuntimeObject Item, object[] Args, bool AsStatement)
        {
            IScriptRuntime rt = Frame.Runtime;
            if (Item == null)
            {
                if (Args == null && !AsStatement) return null;
                throw new CDalvidexScriptException("Type mismatch: '" + Name + "' is not defined", 13, rt.CurrentCodeLine);
            }
            IVariable v = Item as IVariable;
            if (v != null)
            {
                if (Args == null || (Args.Length == 0 && !v.IsArray))
                    return v.Value;
                if (v.IsArray)
                    return v.GetValue(ToIndexes(Args, rt));
                IRuntimeObject inner = v.Value as IRuntimeObject;
                if (inner != null)
                    return inner.Invoke(inner.DefaultMethod, InvokeType.INVOKE_TYPE_METHOD, Args);
                throw new CDalvidexScriptException("Type mismatch: '" + Name + "' is not an array", 13, rt.CurrentCodeLine);
            }
            if (IsCallable(Name, Item) || Args != null || AsStatement)
                return Item.Invoke(IsCallable(Name, Item) ? Name : Item.DefaultMethod, InvokeType.INVOKE_TYPE_METHOD, Args);
            return Item;
        }

        private static bool IsCallable(string Name, IRuntimeObject Item)
        {
            if (Item is CDalvidexVBSUserFunction) return true;
            CDalvidexVBSRuntimeFunction rf = Item as CDalvidexVBSRuntimeFunction;
            return rf != null && rf.IsRuntimeFunction(Name);
        }
        #endregion
    }

    public class CVbsLiteral : CVbsExpression
    {
        private object m_value;

        public CVbsLiteral(object Value)
        {
            m_value = Value;
        }

        public override object Evaluate(CVbsFrame Frame)
        {
            return m_value;
        }
    }

    /// <summary>
    /// A name, with the argument list in parentheses that may follow it: a variable, an array
    /// element, a call of a script or built-in function, or a host object.
    /// </summary>
    public class CVbsNameExpr : CVbsExpression
    {
        public CVbsNameExpr(string Name, List<CVbsExpression> Args)
        {
            this.Name = Name;
            this.Args = Args;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Null when no parentheses followed the name.
        /// </summary>
        public List<CVbsExpression> Args { get; set; }

        public bool AsStatement { get; set; }

        public override object Evaluate(CVbsFrame Frame)
        {
            object[] args = EvaluateArgs(Frame, Args);
            IRuntimeObject item = Frame.Runtime.GetNamedItem(Name, ItemPurpose.ITEM_PURPOSE_EVAL);
            return UseItem(Frame, Name, item, args, AsStatement);
        }
    }

    /// <summary>
    /// obj.Member or obj.Member(args): a method call or a property read on a host object,
    /// through IRuntimeObject.Invoke. The member's type info decides between METHOD and
    /// PROPERTY_GET; without type info, parentheses make it a method.
    /// </summary>
    public class CVbsMemberExpr : CVbsExpression
    {
        public CVbsMemberExpr(CVbsExpression Target, string Member, List<CVbsExpression> Args)
        {
            this.Target = Target;
            this.Member = Member;
            this.Args = Args;
        }

        public CVbsExpression Target { get; private set; }

        public string Member { get; private set; }

        public List<CVbsExpression> Args { get; set; }

        public bool AsStatement { get; set; }

        public IRuntimeObject EvaluateTarget(CVbsFrame Frame)
        {
            object target = Target.Evaluate(Frame);
            IRuntimeObject obj = target as IRuntimeObject;
            if (obj == null)
                throw new CDalvidexScriptException("Object required: '" + Member + "'", 424, Frame.Runtime.CurrentCodeLine);
            return obj;
        }

        public override object Evaluate(CVbsFrame Frame)
        {
            IRuntimeObject obj = EvaluateTarget(Frame);
            object[] args = EvaluateArgs(Frame, Args);
            InvokeType type;
            if (AsStatement)
                type = InvokeType.INVOKE_TYPE_METHOD;
            else
            {
                IRuntimeTypeInfo ti = obj.GetTypeInfo(Member);
                if (ti != null)
                    type = ti.Type == RuntimeTypeInfoType.RTTI_PROPERTY ? InvokeType.INVOKE_TYPE_PROPERTY_GET : InvokeType.INVOKE_TYPE_METHOD;
                else
                    type = args != null ? InvokeType.INVOKE_TYPE_METHOD : InvokeType.INVOKE_TYPE_PROPERTY_GET;
            }
            return obj.Invoke(Member, type, args);
        }
    }

    public class CVbsBinaryExpr : CVbsExpression
    {
        private string m_strOperator;
        private CVbsExpression m_left;
        private CVbsExpression m_right;

        public CVbsBinaryExpr(string Operator, CVbsExpression Left, CVbsExpression Right)
        {
            m_strOperator = Operator;
            m_left = Left;
            m_right = Right;
        }

        public override object Evaluate(CVbsFrame Frame)
        {
            object l = m_left.Evaluate(Frame);
            object r = m_right.Evaluate(Frame);
            return RunOperator(Frame, m_strOperator, l, r);
        }
    }

    /// <summary>
    /// Unary minus (the runtime's "-+") and Not.
    /// </summary>
    public class CVbsUnaryExpr : CVbsExpression
    {
        private string m_strOperator;
        private CVbsExpression m_operand;

        public CVbsUnaryExpr(string Operator, CVbsExpression Operand)
        {
            m_strOperator = Operator;
            m_operand = Operand;
        }

        public override object Evaluate(CVbsFrame Frame)
        {
            return RunOperator(Frame, m_strOperator, m_operand.Evaluate(Frame));
        }
    }
}
