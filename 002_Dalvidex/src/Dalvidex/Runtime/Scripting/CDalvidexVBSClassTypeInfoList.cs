using System;
using System.Collections.Generic;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// The type information of every class, keyed by class name.
    /// </summary>
    public class CDalvidexVBSClassTypeInfoList : Dictionary<string, CDalvidexVBSTypeInfoList>
    {
        public CDalvidexVBSClassTypeInfoList() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
