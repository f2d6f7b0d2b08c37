using System;
using System.Collections.Generic;
using ParserLib;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// The type information of one class, keyed by member name (any case).
    /// </summary>
    public class CDalvidexVBSTypeInfoList : Dictionary<string, IRuntimeTypeInfo>
    {
        public CDalvidexVBSTypeInfoList() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
