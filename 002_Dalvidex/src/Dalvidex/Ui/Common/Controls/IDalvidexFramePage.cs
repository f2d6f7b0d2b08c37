/*
 * Page contract with a layout, a settable height, and a parent page of the same interface type.
 */
using Dalvidex.Runtime.Core;

namespace Dalvidex.Ui.Common.Controls
{
    public interface IDalvidexFramePage
    {
        CDalvidexDataLayout Layout { get; }
        IDalvidexFramePage ParentFrame { get; }
        double Height { get; set; }
    }
}
