using System;
using System.Text;

namespace Dalvidex.DalvidexUtils
{
    public static class CExceptionUtils
    {
        /// <summary>
        /// The message of the exception and of each inner exception, then the stack trace.
        /// </summary>
        public static string GetExceptionFullText(Exception ex)
        {
            if (ex == null) return string.Empty;
            StringBuilder sb = new StringBuilder(ex.GetType().Name + ": " + ex.Message);
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                sb.Append(" ---> " + inner.GetType().Name + ": " + inner.Message);
            if (ex.StackTrace != null) sb.Append(Environment.NewLine + ex.StackTrace);
            return sb.ToString();
        }
    }
}
