using System;
using System.Collections.Generic;

using Dalvidex.Runtime.Core;

namespace Dalvidex.Css
{
    /// <summary>
    /// Common part of the style objects of a field: the holder and property it was read for, the
    /// visibility mask, the design resolution that dimension strings are scaled against, the
    /// position and the transitions of the field. Dynamic attributes (values that point at another
    /// property or frame) are re-read through UpdateDynamicProperty.
    /// </summary>
    public abstract class CDalvidexCssBaseObject
    {
        protected IDalvidexDataHolder m_holder;
        protected string m_strPropName;
        protected string m_strParentFrame;
        protected int m_nMask;

        public string TransitionIn;
        public string TransitionOut;
        public int TransitionInDelay;
        public int TransitionOutDelay;
        public double Left = Double.NaN;
        public double Top = Double.NaN;

        /// <summary>
        /// The design resolution starts as the one of the holder's binder, or -1 (no scaling)
        /// without one; the controls set the app's own before resolving their sizes.
        /// </summary>
        public double ResolutionWidth { get; set; }
        public double ResolutionHeight { get; set; }

        protected CDalvidexCssBaseObject(IDalvidexDataHolder Holder, string PropName, int Mask)
            : this(Holder, PropName, null, Mask)
        {
        }

        protected CDalvidexCssBaseObject(IDalvidexDataHolder Holder, string PropName, string ParentFrame, int Mask)
        {
            m_holder = Holder;
            m_strPropName = PropName;
            m_strParentFrame = ParentFrame;
            m_nMask = Mask;

            CDalvidexUiAttrBinder binder = (Holder != null) ? Holder.Binder : null;
            ResolutionWidth = (binder != null) ? binder.ResolutionWidth : -1d;
            ResolutionHeight = (binder != null) ? binder.ResolutionHeight : -1d;
        }

        public string PropName { get { return m_strPropName; } }

        public int Mask { get { return m_nMask; } }

        /// <summary>
        /// Re-reads one attribute after the value it points at has changed.
        /// </summary>
        protected virtual void UpdateDynamicProperty(IDalvidexDataHolder Host, CDalvidexPropData PropData, string AttrName)
        {
        }

        /// <summary>
        /// Re-reads every attribute of the property that was found to be dynamic. The list is
        /// copied first, because reading an attribute can add to it.
        /// </summary>
        public void UpdateDynamicProperties(IDalvidexDataHolder Host, CDalvidexPropData PropData)
        {
            if (PropData == null || PropData.DynamicAttrs == null)
                return;

            List<string> attrs;
            lock (PropData.DynamicAttrs)
                attrs = new List<string>(PropData.DynamicAttrs);

            foreach (string attr in attrs)
                UpdateDynamicProperty(Host, PropData, attr);
        }
    }
}
