/*
 * Delegate for any method that takes no arguments and returns nothing.
 */
namespace Dalvidex.Ui.Common.Controls
{
    public delegate void VoidMethodCaller();
}
