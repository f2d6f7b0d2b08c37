namespace ParserLib
{
    /// <summary>
    /// The state of one run of a script body or of one call of a user function: the runtime it
    /// runs in, the function's return value, the On Error GoTo label and where Resume goes back
    /// to.
    /// </summary>
    public class CVbsFrame
    {
        public CVbsFrame(IScriptRuntime Runtime, CVbsDefFuncSub Definition)
        {
            this.Runtime = Runtime;
            this.Definition = Definition;
        }

        public IScriptRuntime Runtime { get; private set; }

        /// <summary>
        /// The Function or Sub being run; null for the script's main body.
        /// </summary>
        public CVbsDefFuncSub Definition { get; private set; }

        public object ReturnValue { get; set; }

        public string ErrorLabel { get; set; }

        public CVbsBlock ResumeBlock { get; set; }

        public int ResumeIndex { get; set; }
    }
}
