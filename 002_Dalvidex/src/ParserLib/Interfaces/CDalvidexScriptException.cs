using System;

namespace ParserLib.Interfaces
{
    /// <summary>
    /// A script error: its code and the script line where it was raised.
    /// </summary>
    public class CDalvidexScriptException : Exception
    {
        private int m_nCode;
        private int m_nLine;

        public CDalvidexScriptException(string Message, int Code, int Line)
            : base(Message)
        {
            m_nCode = Code;
            m_nLine = Line;
        }

        public int Code { get { return m_nCode; } }

        public int Line { get { return m_nLine; } }
    }
}
