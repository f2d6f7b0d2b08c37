/*
 * Turns script text into a list of CVbsToken by repeated NextToken calls that share one read
 * position and one line counter, and each token records the line it began on. NextToken skips
 * blanks and continuations, then picks a reader by the first character: line end, comment, string,
 * number, word or operator. Every reader consumes from m_nPos and leaves it just after its token.
 * Literal values travel in the token's value: strings without quotes, numbers as int, long or
 * double, and plain words as their text. Tokenizing stops at the first T_eof or ERROR token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ParserLib.Lexer;

namespace ParserLib
{
    /// <summary>
    /// The lexical analyser of the VBScript-like language: it turns script text into tokens
    /// typed by LexAnnTypes. Words are matched in any case; the two-word keywords (End If,
    /// End Select, End Function, End Sub, Exit For/Do/Function/Sub/While, Select Case) come out
    /// as one token. Comments (' and Rem) are dropped, and "_" at the end of a line joins it to
    /// the next one.
    /// </summary>
    public class CVbsLexAnn
    {
        /// <summary>
        /// Maps each reserved word, in any case, to its token type. "elseif" shares KW_else, and
        /// "null", "nothing" and "empty" all give T_null. "end" and "exit" map to Unknown only so
        /// that ReadWord finds them and looks at the word after them.
        /// </summary>
        private static readonly Dictionary<string, LexAnnTypes> s_keywords = new Dictionary<string, LexAnnTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { "if", LexAnnTypes.KW_if }, { "then", LexAnnTypes.KW_then }, { "else", LexAnnTypes.KW_else },
            { "elseif", LexAnnTypes.KW_else }, { "select", LexAnnTypes.KW_select }, { "case", LexAnnTypes.KW_case },
            { "function", LexAnnTypes.KW_defFunc }, { "sub", LexAnnTypes.KW_defSub },
            { "while", LexAnnTypes.KW_while }, { "until", LexAnnTypes.KW_until }, { "wend", LexAnnTypes.KW_endWhile },
            { "do", LexAnnTypes.KW_do }, { "loop", LexAnnTypes.KW_doLoop },
            { "for", LexAnnTypes.KW_for }, { "to", LexAnnTypes.KW_forTo }, { "step", LexAnnTypes.KW_forStep }, { "next", LexAnnTypes.KW_forNext },
            { "dim", LexAnnTypes.KW_dim }, { "set", LexAnnTypes.KW_set }, { "return", LexAnnTypes.KW_return },
            { "on", LexAnnTypes.KW_on }, { "error", LexAnnTypes.KW_error }, { "resume", LexAnnTypes.KW_resume }, { "goto", LexAnnTypes.KW_goto },
            { "true", LexAnnTypes.T_true }, { "false", LexAnnTypes.T_false },
            { "null", LexAnnTypes.T_null }, { "nothing", LexAnnTypes.T_null }, { "empty", LexAnnTypes.T_null },
            { "mod", LexAnnTypes.O_mod }, { "and", LexAnnTypes.L_and }, { "or", LexAnnTypes.L_or },
            { "not", LexAnnTypes.L_not }, { "is", LexAnnTypes.L_is },
            { "end", LexAnnTypes.Unknown }, { "exit", LexAnnTypes.Unknown }
        };

        /// <summary>
        /// Words that may follow "End" to form one token; any other word after End gives an ERROR
        /// token.
        /// </summary>
        private static readonly Dictionary<string, LexAnnTypes> s_endWords = new Dictionary<string, LexAnnTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { "if", LexAnnTypes.KW_endIf }, { "select", LexAnnTypes.KW_endSelectCase },
            { "function", LexAnnTypes.KW_eDefFunc }, { "sub", LexAnnTypes.KW_eDefSub }
        };

        /// <summary>
        /// Words that may follow "Exit"; Exit followed by anything else gives an ERROR token.
        /// </summary>
        private static readonly Dictionary<string, LexAnnTypes> s_exitWords = new Dictionary<string, LexAnnTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { "for", LexAnnTypes.KW_forExit }, { "do", LexAnnTypes.KW_doExit }, { "function", LexAnnTypes.KW_funcExit },
            { "sub", LexAnnTypes.KW_subExit }, { "while", LexAnnTypes.KW_whileExit }
        };

        private string m_strText;
        /// <summary>
        /// Index of the next unread character; m_nLine is the 1-based line of that character and
        /// grows at each line end and at each "_" continuation.
        /// </summary>
        private int m_nPos;
        private int m_nLine;

        public CVbsLexAnn(string Text)
        {
            // A null text lexes as empty and yields only T_eof.
            m_strText = Text ?? string.Empty;
            m_nPos = 0;
            m_nLine = 1;
        }

        /// <summary>
        /// True for every word the language reserves, so it can name no variable.
        /// </summary>
        public static bool IsReservedWord(string Word)
        {
            // Blanks around the word are ignored and null gives false; "end" and "exit" are in the
            // table, so they count as reserved too.
            return Word != null && s_keywords.ContainsKey(Word.Trim());
        }

        /// <summary>
        /// All tokens of the text, ending with T_eof. A character the language does not know
        /// gives an ERROR token.
        /// </summary>
        public List<CVbsToken> Tokenize()
        {
            var res = new List<CVbsToken>();
            CVbsToken tok;
            do
            {
                tok = NextToken();
                res.Add(tok);
            } while (tok.Type != LexAnnTypes.T_eof && tok.Type != LexAnnTypes.ERROR);
            return res;
        }

        private char Peek(int Offset = 0)
        {
            int n = m_nPos + Offset;
            // '\0' past the end lets every lookahead skip bounds checks; it is no digit, letter,
            // quote or line end, so each reader stops there.
            return n < m_strText.Length ? m_strText[n] : '\0';
        }

        private CVbsToken NextToken()
        {
            SkipBlanks();
            if (m_nPos >= m_strText.Length)
                return new CVbsToken(LexAnnTypes.T_eof, string.Empty, null, m_nLine);
            char c = m_strText[m_nPos];
            // Taken before any line end is consumed, so a T_eol token carries the line it ends,
            // not the next one.
            int nLine = m_nLine;

            if (c == '\r' || c == '\n')
            {
                // "\r\n" counts as one line end; a lone '\r' or '\n' counts too, so line numbers
                // agree across line-ending styles.
                if (c == '\r' && Peek(1) == '\n') m_nPos++;
                m_nPos++;
                m_nLine++;
                return new CVbsToken(LexAnnTypes.T_eol, "\n", null, nLine);
            }
            if (c == '\'')
            {
                // The line end is left in place, so a commented line still ends with a T_eol
                // token.
                SkipToEndOfLine();
                return NextToken();
            }
            if (c == '"')
                return ReadString();
            // A number starts with a digit, with '.' before a digit (".5"), or with "&H" before a
            // hex digit; any other '&' is the concatenation operator below.
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(Peek(1))) || (c == '&' && (Peek(1) == 'h' || Peek(1) == 'H') && IsHexDigit(Peek(2))))
                return ReadNumber();
            // A "_" that reaches here was not a continuation, since SkipBlanks removes those, so
            // it starts a word such as "_x".
            if (char.IsLetter(c) || c == '_' || c == '$')
                return ReadWord();

            // The character is consumed before the switch; the two-character operators consume
            // their second character only when Peek matches it.
            m_nPos++;
            switch (c)
            {
                case '+': return new CVbsToken(LexAnnTypes.O_plus, "+", null, nLine);
                case '-': return new CVbsToken(LexAnnTypes.O_minus, "-", null, nLine);
                case '*': return new CVbsToken(LexAnnTypes.O_mult, "*", null, nLine);
                case '/': return new CVbsToken(LexAnnTypes.O_div, "/", null, nLine);
                case '\\': return new CVbsToken(LexAnnTypes.O_iDiv, "\\", null, nLine);
                case '^': return new CVbsToken(LexAnnTypes.O_pow, "^", null, nLine);
                case '&': return new CVbsToken(LexAnnTypes.O_sPlus, "&", null, nLine);
                case '=': return new CVbsToken(LexAnnTypes.L_eq, "=", null, nLine);
                case '<':
                    if (Peek() == '>') { m_nPos++; return new CVbsToken(LexAnnTypes.L_nEq, "<>", null, nLine); }
                    if (Peek() == '=') { m_nPos++; return new CVbsToken(LexAnnTypes.L_lsE, "<=", null, nLine); }
                    return new CVbsToken(LexAnnTypes.L_ls, "<", null, nLine);
                case '>':
                    if (Peek() == '=') { m_nPos++; return new CVbsToken(LexAnnTypes.L_grE, ">=", null, nLine); }
                    return new CVbsToken(LexAnnTypes.L_gr, ">", null, nLine);
                case '(':
                case ')':
                case ',':
                case '.':
                case ':':
                    // Punctuation is typed Unknown; the parser tells these apart by their text.
                    return new CVbsToken(LexAnnTypes.Unknown, c.ToString(), null, nLine);
            }
            return new CVbsToken(LexAnnTypes.ERROR, "Invalid character '" + c + "'", null, nLine);
        }

        /// <summary>
        /// Skips spaces and tabs, and a "_" that ends a line together with that line's end.
        /// </summary>
        private void SkipBlanks()
        {
            while (m_nPos < m_strText.Length)
            {
                char c = m_strText[m_nPos];
                if (c == ' ' || c == '\t' || c == '\f' || c == '\v')
                {
                    m_nPos++;
                    continue;
                }
                if (c == '_')
                {
                    int n = m_nPos + 1;
                    while (n < m_strText.Length && (m_strText[n] == ' ' || m_strText[n] == '\t')) n++;
                    if (n < m_strText.Length && (m_strText[n] == '\r' || m_strText[n] == '\n'))
                    {
                        if (m_strText[n] == '\r' && n + 1 < m_strText.Length && m_strText[n + 1] == '\n') n++;
                        m_nPos = n + 1;
                        m_nLine++;
                        continue;
                    }
                }
                // Any other character ends the skip; a "_" with text after it on the line is then
                // read as a word.
                break;
            }
        }

        private void SkipToEndOfLine()
        {
            while (m_nPos < m_strText.Length && m_strText[m_nPos] != '\r' && m_strText[m_nPos] != '\n')
                m_nPos++;
        }

        private static bool IsHexDigit(char c)
        {
            return Uri.IsHexDigit(c);
        }

        private CVbsToken ReadString()
        {
            int nLine = m_nLine;
            var sb = new StringBuilder();
            // Skips the opening quote; the value excludes both quotes.
            m_nPos++;
            while (true)
            {
                // A string may not cross a line end or the end of the text.
                if (m_nPos >= m_strText.Length || m_strText[m_nPos] == '\r' || m_strText[m_nPos] == '\n')
                    return new CVbsToken(LexAnnTypes.ERROR, "Unterminated string constant", null, nLine);
                char c = m_strText[m_nPos++];
                if (c == '"')
                {
                    // A doubled quote stands for one quote character: "a""b" gives a"b.
                    if (Peek() != '"') break;
                    m_nPos++;
                }
                sb.Append(c);
            }
            string s = sb.ToString();
            return new CVbsToken(LexAnnTypes.T_string, s, s, nLine);
        }

        /// <summary>
        /// Integers that fit an int are int, larger ones long; a fraction or exponent gives a
        /// double; &amp;H gives a hexadecimal integer.
        /// </summary>
        private CVbsToken ReadNumber()
        {
            int nStart = m_nPos;
            if (m_strText[m_nPos] == '&')
            {
                // Skips "&H" and reads hex digits: &HFF gives int 255, while &H100000000 exceeds
                // int and gives a long.
                m_nPos += 2;
                while (IsHexDigit(Peek())) m_nPos++;
                long lHex = long.Parse(m_strText.Substring(nStart + 2, m_nPos - nStart - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return IntToken(lHex, nStart);
            }
            bool bDouble = false;
            while (char.IsDigit(Peek())) m_nPos++;
            // A '.' needs a digit after it to join the number, so "1." gives int 1 followed by a
            // "." token.
            if (Peek() == '.' && char.IsDigit(Peek(1)))
            {
                bDouble = true;
                m_nPos++;
                while (char.IsDigit(Peek())) m_nPos++;
            }
            // An exponent needs a digit, optionally after a sign: "2E-3" gives double 0.002, but
            // in "1e" the "e" is left to be read as a word.
            if ((Peek() == 'e' || Peek() == 'E') && (char.IsDigit(Peek(1)) || ((Peek(1) == '+' || Peek(1) == '-') && char.IsDigit(Peek(2)))))
            {
                bDouble = true;
                // Skips the 'e' and the sign or first digit that the test above already checked.
                m_nPos += 2;
                while (char.IsDigit(Peek())) m_nPos++;
            }
            string s = m_strText.Substring(nStart, m_nPos - nStart);
            if (bDouble)
                return new CVbsToken(LexAnnTypes.T_double, s, double.Parse(s, CultureInfo.InvariantCulture), m_nLine);
            long l;
            // Digits too many for a long fall back to a double, so a run of twenty nines is still
            // a number.
            if (!long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out l))
                return new CVbsToken(LexAnnTypes.T_double, s, double.Parse(s, CultureInfo.InvariantCulture), m_nLine);
            return IntToken(l, nStart);
        }

        private CVbsToken IntToken(long Value, int Start)
        {
            // The text is the source slice, so a hex literal keeps its "&H" spelling; the value is
            // an int when it fits, else a long, as for 3000000000.
            string s = m_strText.Substring(Start, m_nPos - Start);
            if (Value >= int.MinValue && Value <= int.MaxValue)
                return new CVbsToken(LexAnnTypes.T_int, s, (int)Value, m_nLine);
            return new CVbsToken(LexAnnTypes.T_int, s, Value, m_nLine);
        }

        private string ReadIdentifier()
        {
            int nStart = m_nPos;
            // Identifiers are letters, digits, '_' and '$'; the first character was already
            // checked by NextToken.
            while (m_nPos < m_strText.Length && (char.IsLetterOrDigit(m_strText[m_nPos]) || m_strText[m_nPos] == '_' || m_strText[m_nPos] == '$'))
                m_nPos++;
            return m_strText.Substring(nStart, m_nPos - nStart);
        }

        private CVbsToken ReadWord()
        {
            int nLine = m_nLine;
            string word = ReadIdentifier();
            LexAnnTypes type;
            // "rem" starts a comment only as a whole word, since the full identifier is read
            // first; "remark" stays a plain word.
            if (string.Equals(word, "rem", StringComparison.OrdinalIgnoreCase))
            {
                SkipToEndOfLine();
                return NextToken();
            }
            if (!s_keywords.TryGetValue(word, out type))
                return new CVbsToken(LexAnnTypes.T_word, word, word, nLine);

            bool bEnd = string.Equals(word, "end", StringComparison.OrdinalIgnoreCase);
            bool bExit = string.Equals(word, "exit", StringComparison.OrdinalIgnoreCase);
            bool bSelect = type == LexAnnTypes.KW_select;
            if (bEnd || bExit || bSelect)
            {
                // The position is saved so that a lookahead that finds no partner word can be
                // undone.
                int nSave = m_nPos;
                // SkipBlanks also crosses "_" continuations, so End and If on continued lines
                // still form End If.
                SkipBlanks();
                // When the next character is not a letter, next is empty and matches none of the
                // tables.
                string next = char.IsLetter(Peek()) ? ReadIdentifier() : string.Empty;
                LexAnnTypes compound;
                if (bEnd && s_endWords.TryGetValue(next, out compound))
                    return new CVbsToken(compound, word + " " + next, null, nLine);
                if (bExit && s_exitWords.TryGetValue(next, out compound))
                    return new CVbsToken(compound, word + " " + next, null, nLine);
                if (bSelect && string.Equals(next, "case", StringComparison.OrdinalIgnoreCase))
                    return new CVbsToken(LexAnnTypes.KW_selectCase, word + " " + next, null, nLine);
                m_nPos = nSave;
                // A bare End or Exit is an error; a Select without Case falls through and comes
                // out as KW_select.
                if (bEnd || bExit)
                    return new CVbsToken(LexAnnTypes.ERROR, "Expected a block name after '" + word + "'", null, nLine);
            }
            return new CVbsToken(type, word, null, nLine);
        }
    }
}
