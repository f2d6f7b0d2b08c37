/*
 * Holds what is needed to run one bound event handler: the script language, optional data, and
 * either a JavaScript caller with its script text or a function name.
 */
using System;
using System.Runtime.CompilerServices;
using Dalvidex.DalvidexUtils;
using Jint.Native;
using Dalvidex.Runtime.Core;

namespace Dalvidex.Runtime.Scripting
{
    public class CDalvidexEventBinding
    {
        public DalvidexLanguageType     Language;
        public object               Data;

        //function to call javascript
        public Func<JsValue, JsValue[], JsValue>    JsFunctionCaller;
        public string               JsScriptText;

        //function to call
        public string               FunctionName;

    }
}
