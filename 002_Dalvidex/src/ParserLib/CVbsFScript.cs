using System;
using System.Text;
using ParserLib.Parser;

namespace ParserLib
{
    /// <summary>
    /// The front end of one script module: collects its text (AddLines) and parses it
    /// (RunCode), giving the CVbsScript, or null with ErrorText and ErrorLine set when the text
    /// has a syntax error.
    /// </summary>
    public class CVbsFScript
    {
        private string m_strModule;
        private StringBuilder m_text = new StringBuilder();
        private string m_strError;
        private int m_nErrorLine;

        public CVbsFScript(string ModuleName)
        {
            m_strModule = ModuleName;
        }

        public string ModuleName { get { return m_strModule; } }

        public string ErrorText { get { return m_strError; } }

        public int ErrorLine { get { return m_nErrorLine; } }

        public void AddLines(string Text)
        {
            if (string.IsNullOrEmpty(Text)) return;
            m_text.Append(Text);
            if (!Text.EndsWith("\n", StringComparison.Ordinal) && !Text.EndsWith("\r", StringComparison.Ordinal))
                m_text.Append("\r\n");
        }

        public CVbsScript RunCode()
        {
            var script = new CVbsScript(m_strModule);
            try
            {
                var tokens = new CVbsLexAnn(m_text.ToString()).Tokenize();
                new CVbsParser(tokens, script).Parse();
                script.SetParseComplete(false);
                return script;
            }
            catch (CVbsParseException e)
            {
                m_strError = e.Message;
                m_nErrorLine = e.Line;
                script.SetParseComplete(true);
                script.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Adds Source and parses everything added; ErrorHandler, when given, gets the line and
        /// text of a syntax error.
        /// </summary>
        public CVbsScript RunCode(string Source, Action<int, string> ErrorHandler)
        {
            AddLines(Source);
            CVbsScript script = RunCode();
            if (script == null && ErrorHandler != null)
                ErrorHandler(m_nErrorLine, m_strError);
            return script;
        }
    }
}
