/*
 * Handler signature taking one CDalvidexButtonControl argument and returning nothing.
 */
namespace Dalvidex.Ui.Common.Controls
{
    public delegate void DalvidexButtonClick(CDalvidexButtonControl Source);
}
