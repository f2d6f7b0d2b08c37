/*
 * Contract for a control that exposes a data collection and its selected item.
 */
using Dalvidex.Runtime.Core;

namespace Dalvidex.Ui.Common.Controls
{
    public interface IDalvidexContentControl
    {
        CDalvidexDataCollection DataCollection { get; }
        CDalvidexDataObject GetSelectedItem();
    }
}
