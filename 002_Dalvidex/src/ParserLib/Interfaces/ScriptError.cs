namespace ParserLib.Interfaces
{
    /// <summary>
    /// Codes of script run-time errors raised by the file objects (the VBScript run-time numbers).
    /// </summary>
    public enum ScriptError
    {
        SE_FILE_DOES_NOT_EXIST = 53,    //File not found
        SE_INVALID_FILE_NAME = 64       //Bad file name
    }
}
