using System.Collections.Generic;

namespace ParserLib
{
    /// <summary>
    /// The formal parameters of a runtime member, in call order.
    /// </summary>
    public class CRuntimeParameterList : List<IRuntimeParameterInfo>
    {
    }
}
