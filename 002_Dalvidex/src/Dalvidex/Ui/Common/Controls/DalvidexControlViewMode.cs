namespace Dalvidex.Ui.Common.Controls
{
    /// <summary>
    /// Two view modes numbered from 1, so a default zero value matches neither.
    /// </summary>
    public enum DalvidexControlViewMode
    {
        ViewModeEditView = 1,
        ViewModeListView = 2
    }
}
