/*
 * Base for a parameterless action, tied to the optional control that raised it, that subclasses
 * carry out in Execute.
 */
using Dalvidex.Ui.Common.Controls;

namespace Dalvidex.Ui.Common
{
    public abstract class CDalvidexUiAction
    {
        protected CDalvidexUiXamlControlBase m_ctlSource;

        public abstract void Execute();

        public CDalvidexUiXamlControlBase SourceControl
        {
            get {return m_ctlSource;}
            set {m_ctlSource = value;}
        }
    }
}
