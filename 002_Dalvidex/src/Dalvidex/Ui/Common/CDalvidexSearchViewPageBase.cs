namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// An edit view used to search: its current group is the search form, which the form's
    /// controls unload with them.
    /// </summary>
    public abstract class CDalvidexSearchViewPageBase : CDalvidexEditViewPageBase
    {
        protected CDalvidexSearchViewPageBase(CDalvidexWrtAppBase OwnerApp) : base(OwnerApp)
        {
        }

        public CDalvidexFramePage GetTargetForm()
        {
            return CurrentPage;
        }
    }
}
