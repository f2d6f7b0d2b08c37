/*
 * Exception for failures that passes its numeric code to its base class.
 */
using System.Runtime.CompilerServices;

namespace Dalvidex.Runtime.Core
{
    public class CDalvidexFailException: CDalvidexGenericException
    {
        public CDalvidexFailException(int Code, string Message) : base(Code, Message) { }
    }
}
