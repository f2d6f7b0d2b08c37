/*
 * Base exception for the runtime that pairs a message with an integer code, readable through Code
 * and settable by subclasses through the protected field.
 */
using System;
using System.Runtime.CompilerServices;

namespace Dalvidex.Runtime.Core
{
    public class CDalvidexGenericException: Exception
    {
        protected int       m_nCode;

        public CDalvidexGenericException(int Code, string Message)
            : base(Message)
        {
            m_nCode = Code;
        }

        public int Code
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_nCode; }
        }
    }
}
