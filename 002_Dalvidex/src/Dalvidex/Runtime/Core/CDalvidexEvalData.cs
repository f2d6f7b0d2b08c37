/*
 * Evaluates one parsed formula against values from a data holder and signals waiting threads when
 * done. Evaluate clones the parser's token stack, replaces each non-operator token with a host
 * value or a converted literal, and stores the parser's result for BoolValue. Invalidate marks the
 * result stale so the next Evaluate recomputes it; otherwise Evaluate only signals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;

using Dalvidex.DalvidexUtils;

namespace Dalvidex.Runtime.Core
{
    public class CDalvidexEvalData: IDisposable
    {
        private CFormulaParser      m_formula;
        private IDalvidexDataHolder     m_host;
        private bool                m_bDirty;
        private AutoResetEvent      m_evt;

        /// <summary>
        /// Holds the last result; a failed evaluation leaves the previous value in place.
        /// </summary>
        private object              m_value         = null;

        public CDalvidexEvalData(CFormulaParser Formula, IDalvidexDataHolder Host)
        {
            m_formula       = Formula;
            m_host          = Host;
            // Starts dirty so the first Evaluate computes a value; the event starts unsignalled so
            // Wait blocks until then.
            m_bDirty        = true;
            m_evt           = new AutoResetEvent(false);
        }

        public CFormulaParser Formula
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_formula; } 
        }

        public IDalvidexDataHolder Host 
        { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_host; } 
        }

        public bool BoolValue
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return CObjUtils.SafeToBool(m_value); }
        }

        public bool Dirty
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_bDirty; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Invalidate()
        {
            m_bDirty = true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Wait(int Timeout)
        {
            // Returns true if signalled within Timeout milliseconds; the auto-reset event releases
            // one waiter per Set.
            return m_evt.WaitOne(Timeout);
        }

        public void Evaluate()
        {
            try
            {
                if (!m_bDirty) { m_evt.Set(); return; }

                // A clone keeps the parser's own tokens, with their bracketed names and literals,
                // intact for later evaluations.
                CFormulaParseStack stack = m_formula.Stack.Clone();

                for (int k=0; k<stack.Count; k++)
                {
                    object item = stack.TokenList[k];
                    string strItem = item as string;
                    if (null==strItem) continue;
                    if (CFormulaParser.IsOperator((string)strItem)) continue;

                    //trim string
                    strItem = strItem.Trim();

                    if ((strItem[0]=='[') &&
                        (strItem[strItem.Length-1]==']'))
                    {
                        string strContent = strItem.Substring(1, strItem.Length-2);
                        object objValue = null;

                        // Example: "[Qty]" is looked up as m_host["Qty"]. A string value that
                        // reads as an operator is escaped so the parser takes it as data.
                        objValue = m_host[strContent];

                        if (objValue is string)
                        {
                            string strObjValue = objValue as string;
                            if (CFormulaParser.IsOperator(strObjValue)) objValue = CFormulaParser.EscapeOperator(strObjValue);
                        }

                        //just a little twist here because if the value is null and the PropType is a string then we need to set it to string.Empty
                        if (null==objValue)
                        {
                            if (m_host.Owner.PropType(strContent).Equals("D")) objValue = string.Empty;
                        }

                        stack.TokenList[k] = objValue;                        
                    }
                    else //convert it base on first char or based on patterns
                    {
                        object objValue = EvaluateLiteral(strItem);

                        stack.TokenList[k] = objValue;
                    }
                }//for

                m_value = m_formula.EvaluateFormula(stack);
            }
            catch(Exception ex)
            {
                LoggerManager.DebugLog(this.GetType(), "DalvidexEvalData::Evaluate error: {0}", ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so waiters are released and nothing is
                // recomputed until Invalidate is called.
                m_bDirty    = false;
                m_evt.Set();
            }
        }

        /// <summary>
        /// Converts an unbracketed token: "'abc'" gives "abc", "42" gives long 42, "3.5" gives
        /// double 3.5, and anything else stays a string. Tokens containing "##" are rewritten by
        /// the host's PrepareSqlString and converted again, so the rewrite must remove "##" for the
        /// recursion to end.
        /// </summary>
        private object EvaluateLiteral(string Literal)
        {
            if (Literal.StartsWith("'", StringComparison.OrdinalIgnoreCase) &&
                Literal.EndsWith("'", StringComparison.OrdinalIgnoreCase)   &&
                Literal.Length>=2)
            {
                return Literal.Substring(1, Literal.Length-2);
            }
            else if (Literal.Contains("##"))
            {
                string strNewLiteral = m_host.PrepareSqlString(Literal);
                return EvaluateLiteral(strNewLiteral);
            }
            else
            {
                long lValue;
                // long is tried first so whole numbers stay integral; double.TryParse follows the
                // current culture.
                if (long.TryParse(Literal, out lValue)) return lValue;

                double dValue;
                if (double.TryParse(Literal, out dValue)) return dValue;

                return Literal;
            }
        }

        #region IDisposable members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Wait and Evaluate use the handle, so neither may be called after Dispose.
            if (m_evt != null) m_evt.Dispose();
            m_evt = null;
        }
        #endregion

    }
}
