namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// Levels passed to CDalvidexApplication.LogOperation: a line is written to the log file when
    /// its level is not above the app's "log-level".
    /// </summary>
    public enum LogType
    {
        Error = 1,
        Info = 6
    }
}
