using Dalvidex.DalvidexUtils;

using Acornima.Ast;
using ParserLib;
using Dalvidex.Runtime.Core;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// One included script; VbsScript or JsScript holds the parsed form for its Language.
    /// </summary>
    public class CDalvidexIncludeFileInfo
    {
        public DalvidexLanguageType Language { get; set; }

        //given the language the script will be generated here
        public CVbsScript VbsScript { get; set; }

        public Program JsScript { get; set; }

        //keep the raw source to regenerate the script if needed
        public string ScriptSource { get; set; }

        public string Filename { get; set; }
    }
}
