/*
 * Wraps an optional JObject as a logger message; ToJsonObject adds result and logger flags, with
 * result defaulting to true.
 */
using Newtonsoft.Json.Linq;

namespace PriraDex.Dalvidex.DalvidexUtils
{
    public class LoggerMessage : HotswapMessage
    {
        protected bool bResult;
        protected JObject mMessage;

        public LoggerMessage()
        {
            bResult = true;
        }

        public LoggerMessage(JObject json)
        {
            bResult = true;
            mMessage = json;
        }

        public override JObject ToJsonObject()
        {
            // Returns the stored object itself, so the JObject given to the constructor is the one
            // handed back.
            if (mMessage == null)
            {
                mMessage = new JObject();
            }

            put(mMessage, "result", bResult);
            put(mMessage, "logger", true);
            return mMessage;
        }
    }
}
