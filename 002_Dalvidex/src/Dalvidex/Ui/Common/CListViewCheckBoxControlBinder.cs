/*
 * Binds a check box inside a list view row. The stored field value is kept as 1 or 0 while
 * bindings see a Boolean. The Label attribute becomes a sized TextBlock showing the property
 * title, unless the label width is empty or "0".
 */
using System;
using System.Runtime.CompilerServices;
using Windows.UI.Xaml.Controls;
using Dalvidex.Css;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
    public class CListViewCheckBoxControlBinder : CListViewEditControlBinder
    {
        public CListViewCheckBoxControlBinder(CDalvidexWrtAppBase UiApp, CDalvidexPropData PropData, CDalvidexUiAttrBinder Owner) : base(UiApp, PropData, Owner)
        {
        }

        public override object BindAttribute(String AttrName)
        {
            switch (AttrName)
            {
                // These properties have been transformed
                case "Label":
                    return CheckBoxLabel();
                default:
                    return base.BindAttribute(AttrName);
            }
        }

        // BIND takes Boolean values for CheckBox Value
        public override object Value
        {
            // Reads convert the stored value to an integer first, then to Boolean; writes store
            // true as 1 and false as 0.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                Object VAL = CNumberUtils.SafeToInt(base.Value);
                return CObjUtils.SafeToBool(VAL);
            }

            set
            {
                Boolean BT = CObjUtils.SafeToBool(value);
                base.Value = BT ? 1 : 0;
            }
        }

        protected virtual TextBlock CheckBoxLabel()
        {
            IDalvidexDataHolder Owner = m_owner.Owner;
            // An empty or "0" label width gives an empty TextBlock, so no title shows; otherwise
            // the property title is shown at LabelWidth().
            if (CStringUtils.IsEmptyString(m_cssObj.sLabelWidth))
                return new TextBlock();
            else if (m_cssObj.sLabelWidth.Equals("0", StringComparison.OrdinalIgnoreCase))
                return new TextBlock();
            else
            {
                TextBlock tb = new TextBlock();
                tb.Text = Owner.PropertyTitle(m_strFieldName);
                tb.Width = LabelWidth();
                return tb;
            }
        }
    }
}
