using System;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Marks a method of the user interface object that scripts reach.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ExposeMethodAttribute : Attribute
    {
    }
}
