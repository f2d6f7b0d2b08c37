/*
 * Turns an event declaration string into a binding and hands it to the handler; an empty
 * declaration binds nothing.
 */
using System;
using Dalvidex.Runtime.Scripting;
using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Core;

namespace Dalvidex.Runtime.Scripting
{
    public class CDalvidexEventUtils
    {
        public static void ProcessEventBinding(IDalvidexEventHandler Handler, string PropName, string EventName, string EventDeclaration)
        {
            if (!CStringUtils.IsEmptyString(EventDeclaration))
            {
                //create the event binding holder
                CDalvidexEventBinding ctx = new CDalvidexEventBinding();

                //check if it is a javascript event
                if (EventDeclaration.StartsWith("javascript:", StringComparison.Ordinal))
                {
                    ctx.Language = DalvidexLanguageType.Javascript;
                    ctx.JsScriptText = EventDeclaration.Substring(11).Trim();
                    ctx.FunctionName = PropName + "_" + EventName + "_" + Convert.ToString(EventDeclaration.GetHashCode());
                }
                else
                {
                    ctx.FunctionName = EventDeclaration.Trim();
                    ctx.Language = DalvidexLanguageType.VbScript;
                }

                //hook the event
                Handler.BindEvent(PropName, EventName, ctx);

                return;
            }
        }
    }
}
