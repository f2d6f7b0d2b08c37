/*
 * Parses a lexer's token list into the statements of a script's main block and its Function/Sub
 * definitions, and throws CVbsParseException with a script line on the first syntax error. Parse
 * runs ParseBlock over the main block until T_eof. ParseStatement picks a statement parser by the
 * first token, and expressions descend through one method per precedence level down to
 * ParsePrimary and ParsePostfix. Every method shares the single cursor m_nPos and moves it
 * directly. m_lstLoops and m_currentDef record the enclosing loops and definition, so each Exit is
 * tied to its target while it is parsed.
 */
using System;
using System.Collections.Generic;
using ParserLib.Lexer;
using ParserLib.Parser.AST.Statements;

namespace ParserLib.Parser
{
    /// <summary>
    /// A syntax error, with the script line it was found on.
    /// </summary>
    public class CVbsParseException : Exception
    {
        /// <summary>
        /// Line is the script line reported for the error; Error takes it from the current token.
        /// </summary>
        public CVbsParseException(string Message, int Line) : base(Message)
        {
            this.Line = Line;
        }

        public int Line { get; private set; }
    }

    /// <summary>
    /// Recursive-descent parser: turns the tokens of a script into the statements of its main
    /// block and its Function/Sub definitions. Operator precedence, from the tightest:
    /// ^, unary -, * /, \, Mod, + -, &amp;, comparisons and Is, Not, And, Or.
    /// </summary>
    public class CVbsParser
    {
        /// <summary>
        /// Cur and PeekToken clamp their index to the last element, so reads past the end return
        /// the last token again instead of throwing.
        /// </summary>
        private List<CVbsToken> m_lstTokens;
        /// <summary>
        /// Index of the current token. Methods consume tokens by incrementing it, and
        /// ParseSimpleStatement also moves it backwards to re-read a bracket.
        /// </summary>
        private int m_nPos;
        /// <summary>
        /// Receives the main block's statements and each finished definition through AddFunction,
        /// and is handed to every new CVbsDefFuncSub.
        /// </summary>
        private CVbsScript m_script;
        /// <summary>
        /// The definition whose body is being parsed, or null at top level. It rejects nested
        /// definitions and checks that Exit Function and Exit Sub match the kind of definition they
        /// are in.
        /// </summary>
        private CVbsDefFuncSub m_currentDef;
        /// <summary>
        /// Stack of open loops, innermost last, each paired with the keyword kind that opened it;
        /// ParseLoopExit searches it from the top.
        /// </summary>
        private List<KeyValuePair<LexAnnTypes, ExecuteItem>> m_lstLoops = new List<KeyValuePair<LexAnnTypes, ExecuteItem>>();

        public CVbsParser(List<CVbsToken> Tokens, CVbsScript Script)
        {
            m_lstTokens = Tokens;
            m_script = Script;
        }

        /// <summary>
        /// The T_eof stop token is left unconsumed. Definitions are added to the script as they are
        /// met, not after the whole parse.
        /// </summary>
        public void Parse()
        {
            ParseBlock(m_script.MainBlock, LexAnnTypes.T_eof);
        }

        #region Tokens
        private CVbsToken Cur { get { return m_lstTokens[Math.Min(m_nPos, m_lstTokens.Count - 1)]; } }

        private CVbsToken PeekToken(int Offset)
        {
            return m_lstTokens[Math.Min(m_nPos + Offset, m_lstTokens.Count - 1)];
        }

        /// <summary>
        /// Builds the exception but does not throw it, so callers write "throw Error(...)". A lexer
        /// ERROR token's own text replaces Message. Otherwise the current token is appended, as in
        /// "Expected 'Then' near 'x'", or " at end of line" on T_eol/T_eof.
        /// </summary>
        private CVbsParseException Error(string Message)
        {
            CVbsToken t = Cur;
            if (t.Type == LexAnnTypes.ERROR) return new CVbsParseException(t.Text, t.Line);
            return new CVbsParseException(Message + (t.Type == LexAnnTypes.T_eol || t.Type == LexAnnTypes.T_eof ? " at end of line" : " near '" + t.Text + "'"), t.Line);
        }

        /// <summary>
        /// Returns the token it consumed so callers can read its Text, for example a name.
        /// </summary>
        private CVbsToken Expect(LexAnnTypes Type, string What)
        {
            if (Cur.Type != Type) throw Error("Expected " + What);
            return m_lstTokens[m_nPos++];
        }

        private void ExpectPunct(string Punct)
        {
            if (!Cur.Is(Punct)) throw Error("Expected '" + Punct + "'");
            m_nPos++;
        }

        private bool Accept(string Punct)
        {
            if (!Cur.Is(Punct)) return false;
            m_nPos++;
            return true;
        }

        /// <summary>
        /// Else counts as an end so that in "If a Then b Else c" the statement b stops before Else;
        /// ParseBlock rejects that Else unless its caller listed it as a stop.
        /// </summary>
        private bool AtStatementEnd()
        {
            LexAnnTypes t = Cur.Type;
            return t == LexAnnTypes.T_eol || t == LexAnnTypes.T_eof || t == LexAnnTypes.KW_else || Cur.Is(":");
        }

        private void SkipSeparators()
        {
            while (Cur.Type == LexAnnTypes.T_eol || Cur.Is(":")) m_nPos++;
        }

        /// <summary>
        /// A word after a dot may also be a keyword (obj.Step, obj.Select).
        /// </summary>
        private string ExpectMemberName()
        {
            // Besides plain words, any keyword token whose text starts with a letter and contains
            // no space is accepted as a member name; keyword texts with a space are refused.
            CVbsToken t = Cur;
            if (t.Type == LexAnnTypes.T_word || (t.Type != LexAnnTypes.Unknown && t.Type != LexAnnTypes.ERROR && t.Text.Length > 0 && char.IsLetter(t.Text[0]) && t.Text.IndexOf(' ') < 0))
            {
                m_nPos++;
                return t.Text;
            }
            throw Error("Expected a member name");
        }
        #endregion

        #region Statements
        /// <summary>
        /// Parses statements into Block until one of Stops starts a statement; that token is
        /// left for the caller.
        /// </summary>
        private CVbsToken ParseBlock(CVbsBlock Block, params LexAnnTypes[] Stops)
        {
            // Each pass skips blank lines and ':' separators, then reads one label or one
            // statement.
            while (true)
            {
                SkipSeparators();
                CVbsToken t = Cur;
                // Stops are checked before the end-of-file test, so Parse can pass T_eof as its
                // stop; in any other block, T_eof means a missing closing keyword.
                if (Array.IndexOf(Stops, t.Type) >= 0) return t;
                if (t.Type == LexAnnTypes.T_eof) throw Error("Unexpected end of script");
                // A word followed by ':' is a label only at the start of a line, that is, on the
                // first token or right after T_eol. "Retry:" at a line start is recorded as a
                // label and both tokens are skipped.
                if (t.Type == LexAnnTypes.T_word && PeekToken(1).Is(":") && (m_nPos == 0 || m_lstTokens[m_nPos - 1].Type == LexAnnTypes.T_eol))
                {
                    Block.AddLabel(t.Text);
                    m_nPos += 2;
                    continue;
                }
                ParseStatement(Block);
                // After each statement the next token must end it; Else is accepted only when the
                // caller listed it as a stop, as If blocks do.
                if (!AtStatementEnd() || Cur.Type == LexAnnTypes.KW_else && Array.IndexOf(Stops, LexAnnTypes.KW_else) < 0)
                    throw Error("Expected end of statement");
            }
        }

        /// <summary>
        /// The statements of a single-line If, up to the end of the line or its Else.
        /// </summary>
        private void ParseLineStatements(CVbsBlock Block)
        {
            while (true)
            {
                if (Accept(":")) continue;
                LexAnnTypes t = Cur.Type;
                // Stops without consuming the token, so ParseIf can see whether an Else follows.
                if (t == LexAnnTypes.T_eol || t == LexAnnTypes.T_eof || t == LexAnnTypes.KW_else) return;
                ParseStatement(Block);
                if (!AtStatementEnd()) throw Error("Expected end of statement");
            }
        }

        private void ParseStatement(CVbsBlock Block)
        {
            // The statement's Line is taken from its first token, after the statement has been
            // parsed.
            CVbsToken t = Cur;
            ExecuteItem item;
            switch (t.Type)
            {
                case LexAnnTypes.KW_dim: item = ParseDim(); break;
                // After Set, only an assignment is valid; "Set x" with no '=' is rejected.
                case LexAnnTypes.KW_set:
                    m_nPos++;
                    item = ParseSimpleStatement();
                    if (!(item is CVbsAssignStatement)) throw Error("Expected '='");
                    break;
                case LexAnnTypes.KW_if: item = ParseIf(); break;
                case LexAnnTypes.KW_selectCase: item = ParseSelect(); break;
                case LexAnnTypes.KW_do: item = ParseDo(); break;
                case LexAnnTypes.KW_while: item = ParseWhile(); break;
                case LexAnnTypes.KW_for: item = ParseFor(); break;
                case LexAnnTypes.KW_forExit: item = ParseLoopExit(LexAnnTypes.KW_for); break;
                case LexAnnTypes.KW_doExit: item = ParseLoopExit(LexAnnTypes.KW_do); break;
                case LexAnnTypes.KW_whileExit: item = ParseLoopExit(LexAnnTypes.KW_while); break;
                case LexAnnTypes.KW_funcExit:
                case LexAnnTypes.KW_subExit:
                    // Exit Function is valid only inside a Function, and Exit Sub only inside a
                    // Sub. Its target is the current definition, with false marking it as not a
                    // loop exit.
                    if (m_currentDef == null || m_currentDef.IsFunction != (t.Type == LexAnnTypes.KW_funcExit))
                        throw Error("Invalid 'Exit' statement");
                    m_nPos++;
                    item = new CVbsExitStatement(false, m_currentDef);
                    break;
                case LexAnnTypes.KW_defFunc:
                case LexAnnTypes.KW_defSub:
                    // A definition becomes a script function, not an item of this block, so it
                    // returns before Line is set and nothing is added.
                    ParseDefinition();
                    return;
                case LexAnnTypes.KW_return:
                    m_nPos++;
                    item = new CVbsReturnStatement(AtStatementEnd() ? null : ParseExpression());
                    break;
                case LexAnnTypes.KW_on: item = ParseOnError(); break;
                case LexAnnTypes.KW_resume:
                    m_nPos++;
                    // "Resume Next" uses the KW_forNext token. "Resume label" names a label. Plain
                    // "Resume" and "Resume 0" give the same statement.
                    if (Cur.Type == LexAnnTypes.KW_forNext) { m_nPos++; item = new CVbsResumeStatement(true, null); }
                    else if (Cur.Type == LexAnnTypes.T_word) item = new CVbsResumeStatement(false, m_lstTokens[m_nPos++].Text);
                    else
                    {
                        if (Cur.Type == LexAnnTypes.T_int && Cur.Value is int && (int)Cur.Value == 0) m_nPos++;
                        item = new CVbsResumeStatement(false, null);
                    }
                    break;
                case LexAnnTypes.KW_goto:
                    m_nPos++;
                    item = new CVbsGotoStatement(Expect(LexAnnTypes.T_word, "a label").Text);
                    break;
                case LexAnnTypes.T_word:
                    item = ParseSimpleStatement();
                    break;
                default:
                    throw Error("Syntax error");
            }
            item.Line = t.Line;
            Block.Add(item);
        }

        /// <summary>
        /// An assignment, or a call: "Foo a, b", "Foo(a)", "obj.Method a".
        /// </summary>
        private ExecuteItem ParseSimpleStatement()
        {
            int nLine = Cur.Line;
            // ParsePostfix already consumes a bracketed list after the name, so "Foo(a)" and "Foo
            // (a)" both arrive with Args = [a].
            CVbsExpression target = ParsePostfix();
            // Only the target is parsed before '='. The first '=' is therefore the assignment, and
            // any later '=' is a comparison: "x = a = b" assigns the result of a = b.
            if (Cur.Type == LexAnnTypes.L_eq)
            {
                m_nPos++;
                return new CVbsAssignStatement(target, ParseExpression()) { Line = nLine };
            }
            CVbsNameExpr name = target as CVbsNameExpr;
            CVbsMemberExpr member = target as CVbsMemberExpr;
            // ParsePostfix returns only a name or a member expression, so exactly one of these
            // casts succeeds.
            List<CVbsExpression> args = name != null ? name.Args : member.Args;
            if (!AtStatementEnd())
            {
                var lst = new List<CVbsExpression>();
                // If one bracketed argument is followed by more tokens but no comma, the brackets
                // belong to the first argument's expression. For "Foo (a) & b", the cursor steps
                // back from "&" over ")" (depth 1) and "a" to "(" (depth 0), and "(a) & b" is
                // parsed as one expression.
                if (args != null && !Cur.Is(",") && args.Count == 1)
                {
                    // "Foo (a) & b": the bracket starts the first argument's expression, which
                    // is parsed again from its "(".
                    int nDepth = 0;
                    do
                    {
                        m_nPos--;
                        if (Cur.Is(")")) nDepth++;
                        else if (Cur.Is("(")) nDepth--;
                    } while (nDepth > 0);
                }
                else if (args != null)
                {
                    // "Foo (a), b": the parenthesised first argument.
                    if (!Cur.Is(",")) throw Error("Expected end of statement");
                    // In "Foo (a), b", a stays the first argument, and the comma is consumed
                    // before the rest are parsed.
                    lst.AddRange(args);
                    m_nPos++;
                }
                do lst.Add(ParseExpression()); while (Accept(","));
                args = lst;
            }
            // Args stays null when the call has no arguments at all, as in "Foo"; "Foo()" keeps an
            // empty list.
            if (name != null) { name.Args = args; name.AsStatement = true; }
            else { member.Args = args; member.AsStatement = true; }
            return new CVbsCallStatement(target) { Line = nLine };
        }

        private ExecuteItem ParseDim()
        {
            m_nPos++;
            // Each entry pairs a name with its bounds: null without brackets, an empty list for
            // "x()".
            var vars = new List<KeyValuePair<string, List<CVbsExpression>>>();
            do
            {
                string name = Expect(LexAnnTypes.T_word, "a variable name").Text;
                List<CVbsExpression> dims = null;
                if (Cur.Is("("))
                    dims = ParseArgList();
                vars.Add(new KeyValuePair<string, List<CVbsExpression>>(name, dims));
            } while (Accept(","));
            return new CVbsDimStatement(vars);
        }

        private ExecuteItem ParseIf()
        {
            m_nPos++;
            var stmt = new CVbsIfStatement();
            CVbsExpression cond = ParseExpression();
            Expect(LexAnnTypes.KW_then, "'Then'");
            // Any token after Then on the same line makes this a single-line If, whose branches
            // end at the end of the line.
            if (Cur.Type != LexAnnTypes.T_eol)
            {
                var b = new CVbsBlock();
                ParseLineStatements(b);
                stmt.AddBranch(cond, b);
                if (Cur.Type == LexAnnTypes.KW_else)
                {
                    m_nPos++;
                    var eb = new CVbsBlock();
                    ParseLineStatements(eb);
                    stmt.ElseBlock = eb;
                }
                return stmt;
            }
            var block = new CVbsBlock();
            CVbsToken stop = ParseBlock(block, LexAnnTypes.KW_else, LexAnnTypes.KW_endIf);
            stmt.AddBranch(cond, block);
            while (stop.Type == LexAnnTypes.KW_else)
            {
                m_nPos++;
                block = new CVbsBlock();
                // ElseIf uses the same KW_else token type and is told apart only by its text. Each
                // ElseIf appends a branch in order. After a plain Else, the block stops only at
                // End If, so a later Else or ElseIf is a syntax error.
                if (string.Equals(stop.Text, "elseif", StringComparison.OrdinalIgnoreCase))
                {
                    cond = ParseExpression();
                    Expect(LexAnnTypes.KW_then, "'Then'");
                    stop = ParseBlock(block, LexAnnTypes.KW_else, LexAnnTypes.KW_endIf);
                    stmt.AddBranch(cond, block);
                }
                else
                {
                    stop = ParseBlock(block, LexAnnTypes.KW_endIf);
                    stmt.ElseBlock = block;
                }
            }
            Expect(LexAnnTypes.KW_endIf, "'End If'");
            return stmt;
        }

        private ExecuteItem ParseSelect()
        {
            m_nPos++;
            var stmt = new CVbsSelectStatement(ParseExpression());
            // Only separators may come between "Select Case expr" and the first Case; anything
            // else ends in the End Select error.
            SkipSeparators();
            while (Cur.Type == LexAnnTypes.KW_case)
            {
                m_nPos++;
                var block = new CVbsBlock();
                // Case Else ends the clause loop, so it must be the last clause.
                if (Cur.Type == LexAnnTypes.KW_else)
                {
                    m_nPos++;
                    ParseBlock(block, LexAnnTypes.KW_endSelectCase);
                    stmt.ElseBlock = block;
                    break;
                }
                var values = new List<CVbsExpression>();
                do values.Add(ParseExpression()); while (Accept(","));
                ParseBlock(block, LexAnnTypes.KW_case, LexAnnTypes.KW_endSelectCase);
                stmt.AddCase(values, block);
            }
            Expect(LexAnnTypes.KW_endSelectCase, "'End Select'");
            return stmt;
        }

        /// <summary>
        /// The loop is pushed for the body only, so an Exit inside binds to it. The closing token
        /// that ParseBlock left is consumed after the pop.
        /// </summary>
        private CVbsBlock ParseLoopBody(LexAnnTypes Kind, ExecuteItem Loop, LexAnnTypes Stop)
        {
            var block = new CVbsBlock();
            m_lstLoops.Add(new KeyValuePair<LexAnnTypes, ExecuteItem>(Kind, Loop));
            ParseBlock(block, Stop);
            m_lstLoops.RemoveAt(m_lstLoops.Count - 1);
            m_nPos++;
            return block;
        }

        private ExecuteItem ParseDo()
        {
            m_nPos++;
            var stmt = new CVbsDoStatement();
            if (Cur.Type == LexAnnTypes.KW_while || Cur.Type == LexAnnTypes.KW_until)
            {
                stmt.Until = m_lstTokens[m_nPos++].Type == LexAnnTypes.KW_until;
                stmt.Condition = ParseExpression();
            }
            stmt.Body = ParseLoopBody(LexAnnTypes.KW_do, stmt, LexAnnTypes.KW_doLoop);
            // A condition may follow Do or Loop, not both; with neither, Condition stays null.
            if (Cur.Type == LexAnnTypes.KW_while || Cur.Type == LexAnnTypes.KW_until)
            {
                if (stmt.Condition != null) throw Error("Loop condition given twice");
                stmt.Until = m_lstTokens[m_nPos++].Type == LexAnnTypes.KW_until;
                stmt.Condition = ParseExpression();
                stmt.TestAtEnd = true;
            }
            return stmt;
        }

        private ExecuteItem ParseWhile()
        {
            m_nPos++;
            // While loops reuse the Do statement with a leading condition, but are registered as
            // KW_while, so only Exit While, not Exit Do, binds to them.
            var stmt = new CVbsDoStatement();
            stmt.Condition = ParseExpression();
            stmt.Body = ParseLoopBody(LexAnnTypes.KW_while, stmt, LexAnnTypes.KW_endWhile);
            return stmt;
        }

        private ExecuteItem ParseFor()
        {
            m_nPos++;
            var counter = new CVbsNameExpr(Expect(LexAnnTypes.T_word, "a counter variable").Text, null);
            Expect(LexAnnTypes.L_eq, "'='");
            CVbsExpression from = ParseExpression();
            Expect(LexAnnTypes.KW_forTo, "'To'");
            CVbsExpression to = ParseExpression();
            CVbsExpression step = null;
            if (Cur.Type == LexAnnTypes.KW_forStep)
            {
                m_nPos++;
                step = ParseExpression();
            }
            var stmt = new CVbsForStatement(counter, from, to, step);
            stmt.Body = ParseLoopBody(LexAnnTypes.KW_for, stmt, LexAnnTypes.KW_forNext);
            // The variable after Next is optional; if present, it must match the counter name,
            // ignoring case.
            if (Cur.Type == LexAnnTypes.T_word)
            {
                if (!string.Equals(Cur.Text, counter.Name, StringComparison.OrdinalIgnoreCase)) throw Error("Invalid 'Next' variable");
                m_nPos++;
            }
            return stmt;
        }

        private ExecuteItem ParseLoopExit(LexAnnTypes Kind)
        {
            // The innermost matching loop wins. In For ... Do ... Exit For, the exit binds to the
            // For.
            for (int i = m_lstLoops.Count - 1; i >= 0; i--)
            {
                if (m_lstLoops[i].Key == Kind)
                {
                    m_nPos++;
                    return new CVbsExitStatement(true, m_lstLoops[i].Value);
                }
            }
            throw Error("Invalid 'Exit' statement");
        }

        private void ParseDefinition()
        {
            CVbsToken t = m_lstTokens[m_nPos++];
            if (m_currentDef != null) throw new CVbsParseException("Nested Function or Sub", t.Line);
            bool isFunc = t.Type == LexAnnTypes.KW_defFunc;
            string name = Expect(LexAnnTypes.T_word, "a name").Text;
            var pars = new List<string>();
            if (Accept("("))
            {
                while (!Cur.Is(")"))
                {
                    // ByVal or ByRef is skipped only when another word follows, so a parameter
                    // actually named ByVal is kept.
                    if (Cur.Type == LexAnnTypes.T_word && PeekToken(1).Type == LexAnnTypes.T_word
                        && (string.Equals(Cur.Text, "byval", StringComparison.OrdinalIgnoreCase) || string.Equals(Cur.Text, "byref", StringComparison.OrdinalIgnoreCase)))
                        m_nPos++;
                    pars.Add(Expect(LexAnnTypes.T_word, "a parameter name").Text);
                    // An array marker "p()" is accepted and dropped; only the name is stored.
                    if (Accept("(")) ExpectPunct(")");
                    if (!Accept(",")) break;
                }
                ExpectPunct(")");
            }
            var def = new CVbsDefFuncSub(name, isFunc, pars, m_script) { Line = t.Line };
            var outerLoops = m_lstLoops;
            // The body gets an empty loop stack, so an Exit For inside a Function cannot bind to a
            // loop that encloses the definition. The outer stack is restored afterwards.
            m_lstLoops = new List<KeyValuePair<LexAnnTypes, ExecuteItem>>();
            m_currentDef = def;
            ParseBlock(def.Body, isFunc ? LexAnnTypes.KW_eDefFunc : LexAnnTypes.KW_eDefSub);
            m_nPos++;
            m_currentDef = null;
            m_lstLoops = outerLoops;
            // The function is registered only after its body parses. A duplicate name is reported
            // at the line of the Function or Sub keyword.
            if (!m_script.AddFunction(def))
                throw new CVbsParseException("Name redefined: '" + name + "'", t.Line);
        }

        private ExecuteItem ParseOnError()
        {
            m_nPos++;
            Expect(LexAnnTypes.KW_error, "'Error'");
            if (Cur.Type == LexAnnTypes.KW_resume)
            {
                m_nPos++;
                Expect(LexAnnTypes.KW_forNext, "'Next'");
                return new CVbsOnErrorStatement(true, null);
            }
            Expect(LexAnnTypes.KW_goto, "'Resume Next' or 'GoTo'");
            // "On Error GoTo 0" gives a null label; any other GoTo needs a label word.
            if (Cur.Type == LexAnnTypes.T_int && Cur.Value is int && (int)Cur.Value == 0)
            {
                m_nPos++;
                return new CVbsOnErrorStatement(false, null);
            }
            return new CVbsOnErrorStatement(false, Expect(LexAnnTypes.T_word, "a label").Text);
        }
        #endregion

        #region Expressions
        public CVbsExpression ParseExpression()
        {
            return ParseOr();
        }

        /// <summary>
        /// One level of left-associative binary operators; the runtime knows each operator by
        /// its lower-case text.
        /// </summary>
        private CVbsExpression ParseLevel(Func<CVbsExpression> Next, params LexAnnTypes[] Operators)
        {
            // Left-associative: "a - b - c" becomes (a - b) - c. The node takes the lower-cased
            // operator text, so "Mod" becomes "mod".
            CVbsExpression e = Next();
            while (Array.IndexOf(Operators, Cur.Type) >= 0)
            {
                CVbsToken op = m_lstTokens[m_nPos++];
                e = new CVbsBinaryExpr(op.Text.ToLowerInvariant(), e, Next()) { Line = op.Line };
            }
            return e;
        }

        private CVbsExpression ParseOr() { return ParseLevel(ParseAnd, LexAnnTypes.L_or); }

        private CVbsExpression ParseAnd() { return ParseLevel(ParseNot, LexAnnTypes.L_and); }

        private CVbsExpression ParseNot()
        {
            // Not binds more loosely than comparisons: "Not a = b" is Not (a = b). The recursion
            // allows "Not Not x".
            if (Cur.Type == LexAnnTypes.L_not)
            {
                int l = m_lstTokens[m_nPos++].Line;
                return new CVbsUnaryExpr("not", ParseNot()) { Line = l };
            }
            return ParseCompare();
        }

        private CVbsExpression ParseCompare()
        {
            // All comparisons and Is share one left-associative level, so "a < b = c" is (a < b) =
            // c.
            return ParseLevel(ParseConcat, LexAnnTypes.L_eq, LexAnnTypes.L_nEq, LexAnnTypes.L_ls, LexAnnTypes.L_gr,
                LexAnnTypes.L_lsE, LexAnnTypes.L_grE, LexAnnTypes.L_is);
        }

        /// <summary>
        /// Concatenation binds more loosely than addition: "1 + 2 &amp; 3" is (1 + 2) &amp; 3.
        /// </summary>
        private CVbsExpression ParseConcat() { return ParseLevel(ParseAdd, LexAnnTypes.O_sPlus); }

        private CVbsExpression ParseAdd() { return ParseLevel(ParseMod, LexAnnTypes.O_plus, LexAnnTypes.O_minus); }

        /// <summary>
        /// Mod binds more loosely than \, which binds more loosely than * and /: "a Mod b \ c * d"
        /// is a Mod (b \ (c * d)).
        /// </summary>
        private CVbsExpression ParseMod() { return ParseLevel(ParseIntDiv, LexAnnTypes.O_mod); }

        private CVbsExpression ParseIntDiv() { return ParseLevel(ParseMul, LexAnnTypes.O_iDiv); }

        private CVbsExpression ParseMul() { return ParseLevel(ParseUnary, LexAnnTypes.O_mult, LexAnnTypes.O_div); }

        private CVbsExpression ParseUnary()
        {
            // Unary minus sits between * and ^, so "-2 ^ 2" is -(2 ^ 2) and "a * -b" is accepted.
            // A leading + is dropped without a node.
            if (Cur.Type == LexAnnTypes.O_minus)
            {
                int l = m_lstTokens[m_nPos++].Line;
                return new CVbsUnaryExpr("-+", ParseUnary()) { Line = l };
            }
            if (Cur.Type == LexAnnTypes.O_plus)
            {
                m_nPos++;
                return ParseUnary();
            }
            return ParsePow();
        }

        private CVbsExpression ParsePow()
        {
            CVbsExpression e = ParsePrimary();
            // Left-associative: "2 ^ 3 ^ 2" is (2 ^ 3) ^ 2.
            while (Cur.Type == LexAnnTypes.O_pow)
            {
                int l = m_lstTokens[m_nPos++].Line;
                CVbsExpression right;
                // One minus may start the exponent, as in "2 ^ -1". It covers only the next
                // primary, so "2 ^ -x ^ 2" is (2 ^ -x) ^ 2.
                if (Cur.Type == LexAnnTypes.O_minus)
                {
                    int lm = m_lstTokens[m_nPos++].Line;
                    right = new CVbsUnaryExpr("-+", ParsePrimary()) { Line = lm };
                }
                else right = ParsePrimary();
                e = new CVbsBinaryExpr("^", e, right) { Line = l };
            }
            return e;
        }

        private CVbsExpression ParsePrimary()
        {
            CVbsToken t = Cur;
            switch (t.Type)
            {
                case LexAnnTypes.T_int:
                case LexAnnTypes.T_double:
                case LexAnnTypes.T_string:
                    m_nPos++;
                    return new CVbsLiteral(t.Value) { Line = t.Line };
                case LexAnnTypes.T_true:
                case LexAnnTypes.T_false:
                    m_nPos++;
                    return new CVbsLiteral(t.Type == LexAnnTypes.T_true) { Line = t.Line };
                case LexAnnTypes.T_null:
                    m_nPos++;
                    return new CVbsLiteral(null) { Line = t.Line };
                case LexAnnTypes.T_word:
                    return ParsePostfix();
            }
            // Brackets add no node; the inner expression is returned as it is.
            if (Accept("("))
            {
                CVbsExpression e = ParseExpression();
                ExpectPunct(")");
                return e;
            }
            throw Error("Expected expression");
        }

        /// <summary>
        /// name[(args)]{.member[(args)]}
        /// </summary>
        private CVbsExpression ParsePostfix()
        {
            CVbsToken t = Expect(LexAnnTypes.T_word, "a name");
            // Every node in the chain takes the line of the first name. "a.b(1).c" becomes
            // Member(Member(Name a, b, [1]), c, null).
            CVbsExpression e = new CVbsNameExpr(t.Text, Cur.Is("(") ? ParseArgList() : null) { Line = t.Line };
            while (Cur.Is("."))
            {
                m_nPos++;
                string member = ExpectMemberName();
                e = new CVbsMemberExpr(e, member, Cur.Is("(") ? ParseArgList() : null) { Line = t.Line };
            }
            return e;
        }

        private List<CVbsExpression> ParseArgList()
        {
            // Called only when the current token is "(". "()" gives an empty list, which callers
            // tell apart from null, meaning no brackets.
            ExpectPunct("(");
            var res = new List<CVbsExpression>();
            if (Accept(")")) return res;
            do res.Add(ParseExpression()); while (Accept(","));
            ExpectPunct(")");
            return res;
        }
        #endregion
    }
}
