namespace ParserLib.Lexer
{
    /// <summary>
    /// One token of a script. Punctuation ( ) , . : has the type Unknown and its character as
    /// Text; Value holds the value of a literal.
    /// </summary>
    public class CVbsToken
    {
        public CVbsToken(LexAnnTypes Type, string Text, object Value, int Line)
        {
            this.Type = Type;
            this.Text = Text;
            this.Value = Value;
            this.Line = Line;
        }

        public LexAnnTypes Type { get; private set; }

        public string Text { get; private set; }

        public object Value { get; private set; }

        public int Line { get; private set; }

        public bool Is(string Punctuation)
        {
            return Type == LexAnnTypes.Unknown && Text == Punctuation;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
