using System.Collections.Generic;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// The code lines of one module that carry a breakpoint.
    /// </summary>
    public class CDalvidexVbsModuleBreakpointList : HashSet<int>
    {
    }
}
