using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Dalvidex.Runtime.Core {
    /// <summary>
    /// Pila de tokens para un analizador de expresiones en DALVIDEX
    /// </summary>
    public class CFormulaParseStack {
        /// <summary>
        /// The m tokens
        /// </summary>
        private List<Object> m_tokens;

        /// <summary>
        /// Initializes a new instance of the <see cref="CFormulaParseStack"/> class.
        /// </summary>
        public CFormulaParseStack() {
            m_tokens = new List<Object>();
        }


        /// <summary>
        /// Gets the token list.
        /// </summary>
        /// <value>
        /// The token list.
        /// </value>
        public List<Object> TokenList {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_tokens;
            }
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public int Count {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_tokens.Count;
            }
        }


        /// <summary>
        /// Clears this instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Clear() {
            m_tokens.Clear();
        }

        /// <summary>
        /// Pushes the token.
        /// </summary>
        /// <param name="Token">The token.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void PushToken(Object Token) {
            m_tokens.Add(Token);
        }

        /// <summary>
        /// Pops the token.
        /// </summary>
        /// <returns></returns>
        public Object PopToken() {
            if (m_tokens.Count == 0) return null;
            Object oToken = m_tokens[0];
            m_tokens.RemoveAt(0);
            return oToken;
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public CFormulaParseStack Clone() {
            CFormulaParseStack ret = new CFormulaParseStack();
            for (int nCount = 0; nCount < m_tokens.Count; nCount++) {
                ret.PushToken(m_tokens[nCount]);
            }
            return ret;
        }
    }
}
