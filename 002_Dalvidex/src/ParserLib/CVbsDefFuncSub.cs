using System.Collections.Generic;
using Dalvidex.Runtime.Scripting;

namespace ParserLib
{
    /// <summary>
    /// A Function or Sub definition. It is not run where it stands; a call runs its body in the
    /// scope the caller (CDalvidexVBSUserFunction) has entered.
    /// </summary>
    public class CVbsDefFuncSub : ExecuteItem
    {
        public CVbsDefFuncSub(string Name, bool IsFunction, List<string> Params, CVbsScript Script)
        {
            this.Name = Name;
            this.IsFunction = IsFunction;
            this.Params = Params;
            this.Script = Script;
            Body = new CVbsBlock();
        }

        public string Name { get; private set; }

        public bool IsFunction { get; private set; }

        public List<string> Params { get; private set; }

        public CVbsBlock Body { get; private set; }

        public CVbsScript Script { get; private set; }

        /// <summary>
        /// The include file the definition came from; empty for the script itself.
        /// </summary>
        public string Filename { get; set; }

        public override void Execute(CVbsFrame Frame)
        {
            // Definitions are collected by the parser; their place in the code does nothing.
        }

        /// <summary>
        /// Binds the arguments (missing ones are Empty) as formal parameters of the current scope,
        /// runs the body and returns the value assigned to the function's name (null for a Sub).
        /// </summary>
        public object Call(IScriptRuntime Runtime, object[] Args)
        {
            IRuntimeScope scope = Runtime.CurrentScope;
            int nArgs = Args == null ? 0 : Args.Length;
            if (nArgs > Params.Count)
                throw new Interfaces.CDalvidexScriptException("Wrong number of arguments or invalid property assignment: '" + Name + "'", 450, Runtime.CurrentCodeLine);
            for (int i = 0; i < Params.Count; i++)
            {
                var v = new CDalvidexVBSVariable(Params[i], null, Runtime);
                v.AssignValue(i < nArgs ? Args[i] : null);
                scope.AddFormalParameter(v);
            }
            var frame = new CVbsFrame(Runtime, this);
            Body.Execute(frame);
            if (scope.ExitSignaled) scope.ExitComplete();
            return IsFunction ? frame.ReturnValue : null;
        }
    }
}
