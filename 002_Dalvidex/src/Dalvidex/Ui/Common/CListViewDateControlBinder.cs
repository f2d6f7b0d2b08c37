/*
 * Binds a date field inside a list view row; every attribute name is passed straight to the edit
 * control base binder, which resolves it.
 */
using System.Runtime.CompilerServices;
using Windows.UI.Xaml.Controls;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;


namespace Dalvidex.Ui.Common
{
    public class CListViewDateControlBinder : CListViewEditControlBinder
    {
        public CListViewDateControlBinder(CDalvidexWrtAppBase UiApp, CDalvidexPropData PropData, CDalvidexUiAttrBinder Owner) : base(UiApp, PropData, Owner)
        {
        }

        public override object BindAttribute(string AttrName)
        {
            return base.BindAttribute(AttrName);
        }
    }
}
