using System;
using System.Diagnostics;
using Windows.Foundation.Diagnostics;

namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// The framework's debug log: each line goes to the debug output, prefixed with the type that wrote it.
    /// </summary>
    public static class LoggerManager
    {
        public static void DebugLog(Type source, string format, params object[] args)
        {
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Debug.WriteLine("[" + (source != null ? source.Name : "Dalvidex") + "] " + text);
        }

        /// <summary>
        /// A line for the debug output, prefixed with its level.
        /// </summary>
        public static void LogWrite(LoggingLevel Level, string format, params object[] args)
        {
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Debug.WriteLine("[" + Level + "] " + text);
        }

        public static void DebugLog(Exception ex)
        {
            DebugLog(ex, null);
        }

        public static void DebugLog(Exception ex, string source)
        {
            Debug.WriteLine("[" + (source ?? "Dalvidex") + "] " + CExceptionUtils.GetExceptionFullText(ex));
        }
    }
}
