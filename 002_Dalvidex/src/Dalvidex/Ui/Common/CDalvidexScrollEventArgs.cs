/*
 * Carries the deltas, size and scrolled position of one scroll event and exposes them to scripts
 * as read-only values. FillTypeInfoList registers the six names as properties, and
 * FillDelegatesList maps the same names in lower case to handlers. Each handler hands its field to
 * WrapReadOnlyProperty, which returns the value for a property get on a listed name and leaves
 * every other call to the base class. The fields are set in C# through the settable properties and
 * read back through the lower-case accessors or the script handlers.
 */
using Dalvidex.Runtime.Core;
using Dalvidex.Runtime.Scripting;

using ParserLib;

using System.Linq;
using Windows.UI.Core;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexScrollEventArgs : CDalvidexEventArgsBase
    {
        private double m_dx;
        private double m_dy;
        private double m_width;
        private double m_height;
        private double m_dScrollX;
        private double m_dScrollY;

        public CDalvidexScrollEventArgs(IScriptRuntime Runtime, CoreDispatcher? Dispatcher, string ObjectName) :
            base(Runtime, Dispatcher, ObjectName)
        {

        }

        public double ScrollDx
        {
            get => m_dx;
            set => m_dx = value;
        }

        public double ScrollDy
        {
            get => m_dy;
            set => m_dy = value;
        }

        public double ScrollWidth
        {
            get => m_width;
            set => m_width = value;
        }

        public double ScrollHeight
        {
            get => m_height;
            set => m_height = value;
        }

        public double ScrolledX
        {
            get => m_dScrollX;
            set => m_dScrollX = value;
        }

        public double ScrolledY
        {
            get => m_dScrollY;
            set => m_dScrollY = value;
        }

        /// <summary>
        /// Entries are written by name after the base list is filled, so a base entry with the same
        /// key is replaced rather than duplicated.
        /// </summary>
        protected override void FillTypeInfoList()
        {
            base.FillTypeInfoList();
            CDalvidexVBSTypeInfoHolder? th = null;

            th = new CDalvidexVBSTypeInfoHolder("dx", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[th.Name] = th;
            th = new CDalvidexVBSTypeInfoHolder("dy", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[th.Name] = th;
            th = new CDalvidexVBSTypeInfoHolder("Width", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[th.Name] = th;
            th = new CDalvidexVBSTypeInfoHolder("Height", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[th.Name] = th;
            th = new CDalvidexVBSTypeInfoHolder("ScrollX", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[th.Name] = th;
            th = new CDalvidexVBSTypeInfoHolder("ScrollY", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[th.Name] = th;
        }

        /// <summary>
        /// Keys are lower case, unlike the type info names; each lambda reads its field when
        /// called, so values set after registration are the ones scripts see.
        /// </summary>
        protected override void FillDelegatesList()
        {
            base.FillDelegatesList();
            m_delegates["dx"] = (string f, InvokeType t, object[] p) => WrapReadOnlyProperty(f, t, m_dx);
            m_delegates["dy"] = (string f, InvokeType t, object[] p) => WrapReadOnlyProperty(f, t, m_dy);
            m_delegates["width"] = (string f, InvokeType t, object[] p) => WrapReadOnlyProperty(f, t, m_width);
            m_delegates["height"] = (string f, InvokeType t, object[] p) => WrapReadOnlyProperty(f, t, m_height);
            m_delegates["scrollx"] = (string f, InvokeType t, object[] p) => WrapReadOnlyProperty(f, t, m_dScrollX);
            m_delegates["scrolly"] = (string f, InvokeType t, object[] p) => WrapReadOnlyProperty(f, t, m_dScrollY);
        }

        protected override object WrapReadOnlyProperty(string PropName, InvokeType CallType, object PropValue)
        {
            // The name match ignores case, so a get for "ScrollX" or "scrollx" returns the value
            // directly; a set on any name, or a get on a name missing from s_props, falls through
            // to the base class.
            if (InvokeType.INVOKE_TYPE_PROPERTY_GET == CallType &&
                s_props.Contains(PropName, System.StringComparer.OrdinalIgnoreCase))
                return PropValue;
            else
                return base.WrapReadOnlyProperty(PropName, CallType, PropValue);
        }

        /// <summary>
        /// Must list the same names as the delegate keys, or a get for a missing name reaches the
        /// base handler instead of returning the value.
        /// </summary>
        private static string[] s_props =
        {
            "dx", "dy", "width", "height", "scrollx", "scrolly"
        };

        /// <summary>
        /// Read-only views over the same fields that the settable properties above write.
        /// </summary>
        public double dx => m_dx;
        public double dy => m_dy;
        public double width => m_width;
        public double height => m_height;
        public double scrollX => m_dScrollX;
        public double scrollY => m_dScrollY;
    }
}
