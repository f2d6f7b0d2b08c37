namespace ParserLib
{
    /// <summary>
    /// A statement of a parsed VBScript script. Loops and function definitions are also the
    /// targets that IRuntimeScope's break and exit signals name.
    /// </summary>
    public abstract class ExecuteItem
    {
        /// <summary>
        /// The script line the statement starts on (1-based).
        /// </summary>
        public int Line { get; set; }

        public abstract void Execute(CVbsFrame Frame);
    }
}
