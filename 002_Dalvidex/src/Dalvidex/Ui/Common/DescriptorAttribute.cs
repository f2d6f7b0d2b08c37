using System;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Documents a method that scripts reach: its signature as scripts write it, and Text, what it
    /// does.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class DescriptorAttribute : Attribute
    {
        public DescriptorAttribute(string Signature)
        {
            this.Signature = Signature;
        }

        public string Signature { get; private set; }

        public string Text { get; set; }
    }
}
