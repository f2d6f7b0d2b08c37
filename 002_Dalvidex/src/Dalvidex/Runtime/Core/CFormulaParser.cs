/*
 * Turns an infix formula into a postfix token list and then evaluates that list to one value.
 * ParseFormula reads tokens through GetNextToken and writes operands and operators into the shared
 * m_stack. It uses OperatorPriority and the m_priority field to reorder operators, and it recurses
 * for parenthesised groups and for the text after a weaker operator. EvaluateFormula then drains
 * that list from the front onto an operand stack and hands each operator and its two operands to
 * ExecuteOperator, whose helpers pick integer, double, date or string arithmetic from the operand
 * types. Parsing has to come before evaluation, and evaluation uses up the tokens it reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Runtime.Core {
    /// <summary>
    /// Analizador de Formulas/Expresiones de DALVIDEX
    /// </summary>
    /// <seealso cref="Dalvidex.Runtime.Core.CFormulaParseStack" />
    public class CFormulaParser {
        /// <summary>
        /// The s operators
        /// </summary>
        protected static string[] s_strOperators = new string[] {
                  "+",
                  "-",
                  "*",
                  "/",
                  "and",
                  "or",
                  "=",
                  "<>",
		          "><",	// alternative
                  ">=",
                  "<=",
                  ">",
                  "<",
		          "!="
                };



        /// <summary>
        /// The m stack
        /// </summary>
        protected CFormulaParseStack m_stack;
        /// <summary>
        /// The m string type
        /// </summary>
        protected string m_strType;
        /// <summary>
        /// The m priority
        /// </summary>
        protected int m_priority;
        /// <summary>
        /// The m n error
        /// </summary>
        protected int m_nError;
        /// <summary>
        /// The m triggers
        /// </summary>
        protected List<String> m_triggers;
        /// <summary>
        /// The m string text
        /// </summary>
        protected string m_strText;
        /// <summary>
        /// The tokens
        /// </summary>
        protected static string tokens = "()+-*/=<>! ";

        /// <summary>
        /// Initializes a new instance of the <see cref="CFormulaParser"/> class.
        /// </summary>
        public CFormulaParser() {
            m_stack = new CFormulaParseStack();
            m_strType = "N6";
        }

        /// <summary>
        /// Gets the stack.
        /// </summary>
        /// <value>
        /// The stack.
        /// </value>
        public CFormulaParseStack Stack {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                // Hands out the live token list that ParseFormula fills and EvaluateFormula
                // drains, not a copy of it.
                return m_stack;
            }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string Type {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_strType;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                m_strType = value;
            }
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public int Error {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                // AddTokens sets this to -3 when two dates are added.
                return m_nError;
            }
        }

        /// <summary>
        /// Gets the source text.
        /// </summary>
        /// <value>
        /// The source text.
        /// </value>
        public string SourceText {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_strText;
            }
        }

        /// <summary>
        /// Parses the formula.
        /// </summary>
        /// <param name="FormulaText">The formula text.</param>
        /// <returns></returns>
        public int ParseFormula(string FormulaText) {
            // SourceText keeps the trimmed text, but parsing runs on FormulaText as given; any
            // leading spaces become blank tokens that the loop skips.
            m_strText = FormulaText.Trim();
            // Start 0 makes the call reset the stack and the priority, so every top-level parse
            // begins from empty.
            return ParseFormula(FormulaText, 0);
        }

        /// <summary>
        /// Parses the formula.
        /// </summary>
        /// <param name="FormulaText">The formula text.</param>
        /// <param name="Start">The start.</param>
        /// <returns></returns>
        public int ParseFormula(string FormulaText, int Start) {
            int nLast, nLen, nStart;
            string strToken;
            string strOp = string.Empty;
            bool bOpExec = false;
            // The operators this call last left at the end of the stack, valid while the stack
            // still holds nLastOpAt tokens, and those taken off to follow a higher operator.
            List<string> lstPending = new List<string>();
            List<string> lstLower = new List<string>();
            int nLastOpAt = -1;

            // Only the outermost call clears state; recursive calls for groups and right-hand
            // sides append to the same stack and read the m_priority their caller left.
            if (Start == 0) {
                m_stack.Clear();
                m_priority = 0;
            }

            nLen = FormulaText.Length;
            nLast = Start;
            // Each pass reads one token, and nLast advances by its raw length, spaces included,
            // before trimming; blank tokens made of spaces are consumed but add nothing.
            while (nLast < FormulaText.Length) {
                strToken = GetNextToken(FormulaText, nLast);
                nLast += strToken.Length;
                strToken = strToken.Trim();
                if (strToken.Length > 0) {
                    if (IsOperator(strToken)) {
                        // nStart is reused to hold the new operator's priority, and strOp keeps
                        // the operator so it can be pushed after its right operand further down.
                        nStart = OperatorPriority(strOp = strToken);
                        // Higher branch: the operator binds tighter than the one that set
                        // m_priority, or no operator has set it yet (0). Its right operand is read
                        // at once and the operator is pushed straight after, which puts it ahead
                        // of weaker operators in postfix order.
                        if (nStart > m_priority || m_priority == 0) {
                            // Pending operators that bind less than this one are taken off and
                            // pushed again after it, so "a + b * c" gives a b c * + and not a b + c *.
                            if (m_stack.Count != nLastOpAt) lstPending.Clear();
                            int nLower = 0;
                            while (nLower < lstPending.Count && OperatorPriority(lstPending[lstPending.Count - 1 - nLower]) < nStart) nLower++;
                            lstLower = lstPending.GetRange(lstPending.Count - nLower, nLower);
                            // Those weaker operators are cut from the stack tail, which lstPending
                            // mirrors, and are appended again once the new operator has been
                            // pushed.
                            m_stack.TokenList.RemoveRange(m_stack.Count - nLower, nLower);
                            // Reads the right operand and skips blank tokens made of spaces.
                            do {
                                strToken = GetNextToken(FormulaText, nLast);
                                nLast += strToken.Length;
                                strToken = strToken.Trim();
                                if (!CStringUtils.IsEmptyString(strToken)) {
                                    if (IsOperator(strToken)) {
                                        // Two operators in a row, as in "a + * b", fail the whole
                                        // parse with -1.
                                        return -1;
                                    }
                                    // m_priority is raised only when a real operand is found, so a
                                    // group or any later operators see this operator's level.
                                    m_priority = nStart;
                                }
                                // An operator with nothing after it, as in "a +", also fails with
                                // -1 instead of reading past the end.
                                if (strToken.Length <= 0 && nLast >= FormulaText.Length) return -1;
                            } while (strToken.Length <= 0);
                        }
                        else {
                            // Lower branch: this operator binds no tighter than the pending one,
                            // so the rest of the text is parsed first as its right side and the
                            // operator is pushed after that. Zeroing m_priority makes the first
                            // operator of that call take the higher branch. For "a - b - c" this
                            // gives a b - c -.
                            m_priority = 0;
                            // The recursion returns the position where it stopped, either at the
                            // end or just past a closing parenthesis; a -1 from it is passed
                            // straight up.
                            if (-1 == (nStart = ParseFormula(FormulaText, nLast))) {
                                return -1;
                            }
                            if (nStart > 0) {
                                nLast = nStart;
                                // strToken still holds the operator text, and clearing it keeps
                                // that text from also being pushed as an operand, since strOp is
                                // pushed below.
                                strToken = string.Empty;
                            }
                            // Restores this operator's level, which the recursive call changed.
                            m_priority = OperatorPriority(strOp);
                            // The recursion has consumed the rest of this call's text, so the pass
                            // returns as soon as the operator has been pushed.
                            bOpExec = true;
                        }
                    }
                }
                // A "(" where a token is expected starts a nested parse that stops after the
                // matching ")". Its tokens are appended to the stack, and nothing is pushed for
                // the parentheses themselves.
                if (strToken.Equals("(", StringComparison.Ordinal)) {
                    strToken = string.Empty;
                    if (-1 == (nStart = ParseFormula(FormulaText, nLast))) return -1;
                    nLast = nStart;
                }
                // A ")" ends this call and hands the position after it to the call that opened the
                // group; a ")" with no open group ends the top-level parse at that point.
                if (strToken.Equals(")", StringComparison.Ordinal)) {
                    return nLast;
                }

                // Operands are pushed as trimmed strings, and quoted text keeps its quotes.
                if (strToken.Length > 0) {
                    m_stack.PushToken(strToken);
                }

                // In postfix order the operator follows its right operand, and any weaker
                // operators taken off the tail come back behind it. lstPending is rebuilt to
                // mirror the new tail, and m_priority takes the level of its last, weakest entry.
                // So in "a + b * c - d" the "-" sees 9 from "+" and not 10 from "*".
                if (!CStringUtils.IsEmptyString(strOp)) {
                    m_stack.PushToken(strOp);
                    m_stack.TokenList.AddRange(lstLower);
                    lstPending.Clear();
                    lstPending.Add(strOp);
                    lstPending.AddRange(lstLower);
                    lstLower.Clear();
                    m_priority = OperatorPriority(lstPending[lstPending.Count - 1]);
                    // Records the stack size right after the operators, so the next operator can
                    // tell whether the tail is still these operators.
                    nLastOpAt = m_stack.Count;
                }

                // Both are cleared so that a plain token in the next pass is not taken for a
                // pending operator.
                strToken = strOp = string.Empty;

                if (bOpExec) return nLast;
            }
            // Running off the end returns the position past the last token.
            return nLast;
        }

        /// <summary>
        /// Determines whether the specified token is operator.
        /// </summary>
        /// <param name="Token">The token.</param>
        /// <returns>
        ///   <c>true</c> if the specified token is operator; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsOperator(string Token) {
            // Null or empty text, as CStringUtils.IsEmptyString judges it, is never an operator.
            // Matching lower-cases the token first, so "AND" and "Or" also count.
            if (CStringUtils.IsEmptyString(Token)) return false;
            string strToken = Token.ToLower();
            if (s_strOperators.Contains(strToken)) return true;
            return false;
        }

        /// <summary>
        /// Evaluates the formula.
        /// </summary>
        /// <param name="FormulaText">The formula text.</param>
        /// <returns></returns>
        public object EvaluateFormula(string FormulaText) {
            // Empty text skips parsing and evaluates whatever the stack already holds, which the
            // parameterless overload relies on; a failed parse gives null.
            if (!CStringUtils.IsEmptyString(FormulaText))
                if (ParseFormula(FormulaText) == -1) return null;
            // Evaluation pops tokens off m_stack, so the parsed list is used up; evaluating again
            // needs a new parse or a Clone of the stack taken beforehand.
            return EvaluateFormula(m_stack);
        }

        /// <summary>
        /// Evaluates the formula.
        /// </summary>
        /// <param name="Tokens">The tokens.</param>
        /// <returns></returns>
        public object EvaluateFormula(CFormulaParseStack Tokens) {
            string strToken;
            object oToken;
            object oLeft;
            object oRight;
            object oRet = null;
            Stack<object> stack = new Stack<object>();

            // Tokens come off the front, which is postfix reading order. Operands go onto a local
            // stack, and each operator replaces the top two values with its result; for a b * c +
            // the stack goes a, a b, a*b, a*b c, then the sum.
            while (Tokens.Count > 0) {
                oToken = Tokens.PopToken();
                if (oToken is string) {
                    strToken = oToken.ToString();
                    if (IsOperator(strToken)) {
                        string strOp = strToken.ToLower();
                        switch (strOp) {
                            case "+":
                            case "-":
                            case "/":
                            case "*":
                            case "&":
                            case "and":
                            case "or":
                            case "=":
                            case "<>":
                            case ">=":
                            case "<=":
                            case ">":
                            case "<":
                            case "!=":
                                // The right operand is on top, so it is popped first; the order
                                // matters for -, / and the comparisons. Each operand is unescaped
                                // before use, and with fewer than two values Stack.Pop throws
                                // InvalidOperationException.
                                oRight = UnescapeOperators(stack.Pop());
                                oLeft = UnescapeOperators(stack.Pop());
                                oRet = ExecuteOperator(strOp, oLeft, oRight);
                                stack.Push(oRet);
                                break;
                            default:
                                // Any token that IsOperator accepts but this switch does not list
                                // ends evaluation with this exception.
                                throw new CDalvidexGenericException(-9797, "CFormulaParser::EvaluateFormula ha fallado. Operador '" + strToken + "' desconocido.");
                        }
                    }
                    else {
                        // Strings that are not operators, escaped values included, are pushed
                        // unchanged.
                        stack.Push(strToken);
                    }
                }
                else {
                    // Tokens that are not strings, such as values put on the list by callers,
                    // count as operands as they are.
                    stack.Push(oToken);
                }
            }
            // The last value on top is the result, and any values below it are ignored; an empty
            // token list makes this Pop throw InvalidOperationException.
            return stack.Pop();
        }


        private object ExecuteOperator(string Operator, object Token1, object Token2) {
            switch (Operator) {
                case "+":
                    return AddTokens(Token1, Token2);
                case "-":
                    return SubtractTokens(Token1, Token2);
                case "/":
                    return DivideTokens(Token1, Token2);
                case "*":
                    return MultiplyTokens(Token1, Token2);
                case "&":
                    // Token1 is converted to Token2's runtime type using the current culture, and
                    // then both are turned into strings before AddTokens; a conversion that fails
                    // throws from Convert.ChangeType.
                    Token1 = Convert.ChangeType(Token1, Token2.GetType(), CultureInfo.CurrentCulture);
                    if (!(Token1 is string)) Token1 = Token1.ToString();
                    if (!(Token2 is string)) Token2 = Token2.ToString();
                    return AddTokens(Token1, Token2);
                case "and":
                    return LogicAnd(Token1, Token2);
                case "or":
                    return LogicOr(Token1, Token2);
                case "=":
                    return LogicEquals(Token1, Token2);
                case "<>":
                case "!=":
                    return LogicNotEquals(Token1, Token2);
                case ">":
                case "<":
                case ">=":
                case "<=":
                    return CompareItems(Operator, Token1, Token2);
                default:
                    LoggerManager.DebugLog(this.GetType(), "Operator not implemented");
                    // Reached only for an operator string that no case lists; it is logged and
                    // then NotSupportedException is thrown.
                    throw new NotSupportedException("Operator not implemented");
            }
        }

        private object CompareItems(string Operator, object Token1, object Token2) {
            bool flag = false;

            // The branch is chosen from Token1 alone. A numeric left operand means a numeric
            // comparison: as long when both are longs, otherwise through SafeToDouble.
            if (CObjUtils.IsNumeric(Token1)) {
                if (CObjUtils.IsLong(Token1) && CObjUtils.IsLong(Token2)) {
                    long a = CNumberUtils.SafeToLong(Token1);
                    long b = CNumberUtils.SafeToLong(Token2);
                    switch (Operator) {
                        case ">":
                            flag = a > b;
                            break;
                        case ">=":
                            flag = a >= b;
                            break;
                        case "<":
                            flag = a < b;
                            break;
                        case "<=":
                            flag = a <= b;
                            break;
                    }
                }
                else {
                    double c = CNumberUtils.SafeToDouble(Token1);
                    double d = CNumberUtils.SafeToDouble(Token2);
                    switch (Operator) {
                        case ">":
                            flag = c > d;
                            break;
                        case ">=":
                            flag = c >= d;
                            break;
                        case "<":
                            flag = c < d;
                            break;
                        case "<=":
                            flag = c <= d;
                            break;
                    }
                }
            }
            else if (CObjUtils.IsDate(Token1) && CObjUtils.IsDate(Token2)) {
                DateTime dt1, dt2;
                object ot1 = CObjUtils.SafeToDate(Token1);
                if (ot1 is DateTime) dt1 = (DateTime)ot1; else dt1 = DateTime.Now;
                ot1 = CObjUtils.SafeToDate(Token2);
                if (ot1 is DateTime) dt2 = (DateTime)ot1; else dt2 = DateTime.Now;
                switch (Operator) {
                    case ">":
                        flag = dt1 > dt2;
                        break;
                    case ">=":
                        flag = dt1 >= dt2;
                        break;
                    case "<":
                        flag = dt1 < dt2;
                        break;
                    case "<=":
                        flag = dt1 <= dt2;
                        break;
                }
            }
            else if (Token1 is string) {
                string s1 = CStringUtils.SafeToString(Token1);
                string s2 = CStringUtils.SafeToString(Token2);
                switch (Operator) {
                    case ">":
                        flag = s1.CompareTo(s2) > 0;
                        break;
                    case ">=":
                        flag = s1.CompareTo(s2) >= 0;
                        break;
                    case "<":
                        flag = s1.CompareTo(s2) < 0;
                        break;
                    case "<=":
                        flag = s1.CompareTo(s2) <= 0;
                        break;
                }
            }

            return flag;
        }

        /// <summary>
        /// Evaluates the formula.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public object EvaluateFormula() {
            return EvaluateFormula(string.Empty);
        }


        /// <summary>
        /// Adds the trigger.
        /// </summary>
        /// <param name="FieldName">Name of the field.</param>
        public void AddTrigger(string FieldName) {
            // The list is created on first use and keeps each name once; List.Contains makes the
            // match case-sensitive.
            if (m_triggers == null) m_triggers = new List<string>();
            if (!m_triggers.Contains(FieldName)) m_triggers.Add(FieldName);
        }

        /// <summary>
        /// Determines whether the specified field name is trigger.
        /// </summary>
        /// <param name="FieldName">Name of the field.</param>
        /// <returns>
        ///   <c>true</c> if the specified field name is trigger; otherwise, <c>false</c>.
        /// </returns>
        public bool IsTrigger(string FieldName) {
            // Until AddTrigger has been called, no name is a trigger.
            if (m_triggers == null) return false;
            return m_triggers.Contains(FieldName);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private object LogicNotEquals(object Token1, object Token2) {
            // "<>" and "!=" both come here, so inequality is the negation of whatever
            // CObjUtils.Equal decides.
            return !CObjUtils.Equal(Token1, Token2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private object LogicEquals(object Token1, object Token2) {
            return CObjUtils.Equal(Token1, Token2);
        }

        /// <summary>
        /// The right operand is converted first, and both are converted before combining; if either
        /// conversion throws, the result is false instead of an exception.
        /// </summary>
        private object LogicOr(object Token1, object Token2) {
            try {
                 bool bVal2 = CObjUtils.SafeToBool(Token2);
                bool bVal1 = CObjUtils.SafeToBool(Token1);
                return bVal1 || bVal2;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// An exception from either conversion gives false.
        /// </summary>
        private object LogicAnd(object Token1, object Token2) {
            try {
                bool bVal1 = CObjUtils.SafeToBool(Token1);
                bool bVal2 = CObjUtils.SafeToBool(Token2);
                return bVal1 && bVal2;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// A higher value binds tighter: or 5, and 6, equality 7, relational 8, additive 9,
        /// multiplicative 10. "or" and "and" match in any case, and anything else is 0, the same
        /// value ParseFormula uses for no pending operator.
        /// </summary>
        private int OperatorPriority(string Operator) {
            if (Operator.Equals("or", StringComparison.InvariantCultureIgnoreCase)) return 5;
            if (Operator.Equals("and", StringComparison.InvariantCultureIgnoreCase)) return 6;
            if (Operator.Equals("=", StringComparison.Ordinal) ||
                Operator.Equals("<>", StringComparison.Ordinal) ||
                Operator.Equals("!=", StringComparison.Ordinal)) return 7;
            if (Operator.Equals(">", StringComparison.Ordinal) ||
                Operator.Equals("<", StringComparison.Ordinal) ||
                Operator.Equals(">=", StringComparison.Ordinal) ||
                Operator.Equals("<=", StringComparison.Ordinal)) return 8;
            if (Operator.Equals("+", StringComparison.Ordinal) ||
                Operator.Equals("-", StringComparison.Ordinal)) return 9;
            if (Operator.Equals("*", StringComparison.Ordinal) ||
                Operator.Equals("/", StringComparison.Ordinal)) return 10;
            return 0;
        }

        /// <summary>
        /// Returns the raw text of the next token from Start, untrimmed, so callers can advance by
        /// its length. A word runs until a character from tokens and leaves that character for the
        /// next call. A separator is a token of its own, with "&lt;&gt;", "&lt;=", "&gt;=" and "!="
        /// read as one, and single-quoted text is one token even when it holds separators.
        /// </summary>
        private string GetNextToken(string FormulaText, int Start) {
            int length = FormulaText.Length;
            StringBuilder sbReturn = new StringBuilder();
            char cPrev;
            bool bString = false;
            for (int nCurIndex = Start; nCurIndex < FormulaText.Length; nCurIndex++) {
                char ch = FormulaText[nCurIndex];
                // A quote followed by a second quote inside a string is kept doubled and does not
                // close the string, so 'it''s' comes back as a single token with every quote still
                // in it.
                if (ch == '\'') {
                    if (!bString) {
                        bString = true;
                        sbReturn.Append(ch);
                        continue;
                    }
                    if (nCurIndex < FormulaText.Length - 1) {
                        cPrev = FormulaText[(nCurIndex + 1)];
                        if (cPrev == '\'') {
                            sbReturn.Append(ch).Append(cPrev);
                            nCurIndex++;
                            continue;
                        }
                    }
                    sbReturn.Append(ch);
                    return sbReturn.ToString();
                }
                if (tokens.IndexOf(ch) != -1) {
                    if (bString) {
                        sbReturn.Append(ch);
                        continue;
                    }
                    // With an empty buffer the separator itself becomes the token; a non-empty
                    // buffer is returned as is, and the separator is read on the next call.
                    if (sbReturn.Length == 0) sbReturn.Append(ch);
                    // Looks one character ahead for a two-character operator and steps back if it
                    // does not match; the bound check keeps the lookahead inside the text.
                    if (sbReturn[0] == '<' && nCurIndex < (length - 1)) {
                        cPrev = FormulaText[++nCurIndex];
                        if (cPrev == '>') sbReturn.Append(cPrev);
                        else if (cPrev == '=') sbReturn.Append(cPrev);
                        else nCurIndex--;
                    }
                    else if (sbReturn[0] == '>' && nCurIndex < (length - 1)) {
                        cPrev = FormulaText[++nCurIndex];
                        if (cPrev == '=') sbReturn.Append(cPrev);
                        else nCurIndex--;
                    }
                    else if (sbReturn[0] == '!' && nCurIndex < (length - 1)) {
                        cPrev = FormulaText[++nCurIndex];
                        if (cPrev == '=') sbReturn.Append(cPrev);
                        else nCurIndex--;
                    }
                    return sbReturn.ToString();
                }
                sbReturn.Append(ch);
            }
            // The end of the text ends the token, so an unclosed quote takes the rest of the text.
            return sbReturn.ToString();
        }

        private object DivideTokens(object Token1, object Token2) {
            double n1, n2;
            // Integer operands divide as long and truncate, so 7 / 2 gives 3, and a zero divisor
            // returns the int 0 instead of throwing. Both go through Convert.ToInt32, which throws
            // OverflowException outside the int range.
            if (CNumberUtils.IsInteger(Token1) && CNumberUtils.IsInteger(Token2)) {
                long i1 = Convert.ToInt32(Token1);
                long i2 = Convert.ToInt32(Token2);
                if (i2 != 0) return i1 / i2;
                return 0;
            }
            n1 = CNumberUtils.SafeToDouble(Token1);
            n2 = CNumberUtils.SafeToDouble(Token2);
            // A divisor within 0.000001 of zero gives 0.0.
            if (Math.Abs(n2) > 0.000001) return n1 / n2;
            return 0.0;
        }

        private object MultiplyTokens(object Token1, object Token2) {
            double n1, n2;
            // Both factors fit in an int, so their long product cannot overflow: 2^31 times 2^31
            // is 2^62.
            if (CNumberUtils.IsInteger(Token1) && CNumberUtils.IsInteger(Token2)) {
                long i1 = Convert.ToInt32(Token1);
                long i2 = Convert.ToInt32(Token2);
                return i1 * i2;
            }
            else {
                n1 = CNumberUtils.SafeToDouble(Token1);
                n2 = CNumberUtils.SafeToDouble(Token2);
                return n1 * n2;
            }
        }

        private object SubtractTokens(object Token1, object Token2) {
            double n1, n2;
            if (CNumberUtils.IsInteger(Token1) && CNumberUtils.IsInteger(Token2)) {
                long i1 = Convert.ToInt32(Token1);
                long i2 = Convert.ToInt32(Token2);
                return i1 - i2;
            }
            else if (Token1 is string) {
                var strRet = CStringUtils.SafeToString(Token1);
                var strVal = CStringUtils.SafeToString(Token2);
                strRet = strRet.Replace(strVal, "");
                return strRet;
            }
            else if (Token1 is DateTime) {
                var dt = Convert.ToDateTime(Token1);
                if (Token2 is DateTime) {
                    var dt2 = Convert.ToDateTime(Token2);
                    return dt.Subtract(dt2).TotalDays;
                } else {
                    var val = CNumberUtils.SafeToInt(Token2);
                    var ts = new TimeSpan(val, 0, 0, 0);
                    return dt.Subtract(ts);
                }
            }
            n1 = CNumberUtils.SafeToDouble(Token1);
            n2 = CNumberUtils.SafeToDouble(Token2);
            return n1 - n2;
        }

        private object AddTokens(object Token1, object Token2) {
            object objAux = null;
            // Integers add as long, and two int-range values cannot overflow it.
            if (CNumberUtils.IsInteger(Token1) && CNumberUtils.IsInteger(Token2)) {
                long val1 = Convert.ToInt32(Token1);
                long val2 = Convert.ToInt32(Token2);
                return val1 + val2;
            }
            // A date on the right is moved to the left, so number plus date and date plus number
            // both add days. A string with a date on its right therefore goes to the date branch
            // too.
            if (!(Token1 is DateTime) && Token2 is DateTime) {
                objAux = Token2;
                Token2 = Token1;
                Token1 = objAux;
                objAux = null;
            }

            // Otherwise a string on the left joins both operands as text.
            if (Token1 is string) {
                var strVal1 = CStringUtils.SafeToString(Token1);
                var strVal2 = CStringUtils.SafeToString(Token2);
                return strVal1 + strVal2;
            }
            if (Token1 is DateTime) {
                var dt = Convert.ToDateTime(Token1);
                if (Token2 is DateTime) {
                    // Two dates cannot be added: Error is set to -3, and null becomes the
                    // operator's result.
                    m_nError = -3;
                    return null;
                }
                else {
                    // The right operand is taken as a whole number of days.
                    var ts = new TimeSpan(CNumberUtils.SafeToInt(Token2), 0, 0, 0);
                    return dt.Add(ts);
                }
            }
            double v1 = CNumberUtils.SafeToDouble(Token1);
            double v2 = CNumberUtils.SafeToDouble(Token2);
            return v1 + v2;
        }

        /// <summary>
        /// Escapes the operator.
        /// </summary>
        /// <param name="Value">The value.</param>
        /// <returns></returns>
        public static Object EscapeOperator(String Value) {
            // Puts three U+0001 characters in front of the value, so IsOperator no longer matches
            // operator text and the value stays an operand on a token stack; UnescapeOperators
            // takes the prefix off when an operator consumes the value.
            StringBuilder sbReturn = new StringBuilder("\u0001\u0001\u0001");
            sbReturn.Append(Value);
            return sbReturn.ToString();
        }

        /// <summary>
        /// Unescapes the operators.
        /// </summary>
        /// <param name="Value">The value.</param>
        /// <returns></returns>
        public static Object UnescapeOperators(Object Value) {
            if (Value is String) {
                String str = Value as String;
                // Only strings that carry the prefix are changed; every other value, strings
                // without it and non-strings alike, is returned as it is.
                if (str.StartsWith("\u0001\u0001\u0001", StringComparison.Ordinal))
                    return str.Right(str.Length - 3);
            }

            return Value;
        }

    }
}
