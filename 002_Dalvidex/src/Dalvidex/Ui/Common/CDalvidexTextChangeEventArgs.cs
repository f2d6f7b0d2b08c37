/*
 * Holds the key pressed and the text before and after a text change, and publishes them by name
 * through the base class's type-info and delegate tables. Callers set the three values through the
 * setters. Lookups then read them back through delegates that read the fields only when called. A
 * get on any of the three names returns the stored string. Any other call type is handed to the
 * base class.
 */
using ParserLib;
using System;
using System.Linq;
using Windows.UI.Core;
using Dalvidex.Runtime.Core;
using Dalvidex.Runtime.Scripting;
using Dalvidex.Ui.Common.Controls;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexTextChangeEventArgs : CDalvidexEventArgsBase
    {
        /// <summary>
        /// All three fields start null and remain null until a caller sets them, so lookups before
        /// that return null.
        /// </summary>
        private string m_strKeyPress = null;
        private string m_strOldText = null;
        private string m_strNewText = null;


        public CDalvidexTextChangeEventArgs(IScriptRuntime Runtime, CoreDispatcher Dispatcher, string ObjectName)
            : base(Runtime, Dispatcher, ObjectName)
        {
        }

        public string KeyPressed
        {
            get {return m_strKeyPress;}
            set {m_strKeyPress = value;}
        }

        public string OldText
        {
            get {return m_strOldText;}
            set {m_strOldText = value;}
        }

        public string NewText
        {
            get {return m_strNewText;}
            set {m_strNewText = value;}
        }


        /// <summary>
        /// The base entries are added first. Writing through the indexer replaces any entry of the
        /// same name instead of throwing.
        /// </summary>
        protected override void FillTypeInfoList()
        {
            base.FillTypeInfoList();

            CDalvidexVBSTypeInfoHolder oInfo = null;

            oInfo = new CDalvidexVBSTypeInfoHolder("KeyPressed", ParserLib.RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[oInfo.Name] = oInfo;

            oInfo = new CDalvidexVBSTypeInfoHolder("OldText", ParserLib.RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[oInfo.Name] = oInfo;

            oInfo = new CDalvidexVBSTypeInfoHolder("NewText", ParserLib.RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[oInfo.Name] = oInfo;
        }

        protected override void FillDelegatesList()
        {
            base.FillDelegatesList();

            // The lambdas capture this and read the field when invoked, not when registered, so
            // values set after registration are returned.
            m_delegates["keypressed"] = (f, t, p) => {return WrapReadOnlyProperty(f, t, m_strKeyPress);};
            m_delegates["oldtext"] = (f, t, p) => {return WrapReadOnlyProperty(f, t, m_strOldText);};
            m_delegates["newtext"] = (f, t, p) => {return WrapReadOnlyProperty(f, t, m_strNewText);};
        }

        protected override object WrapReadOnlyProperty(string PropName, InvokeType CallType, object PropValue)
        {
            // The name test ignores case, so "OldText" with a property get matches "oldtext" and
            // returns the stored string.
            if (CallType == InvokeType.INVOKE_TYPE_PROPERTY_GET && s_props.Contains(PropName, StringComparer.OrdinalIgnoreCase))
                return PropValue;

            else
                return base.WrapReadOnlyProperty(PropName, CallType, PropValue);
        }


        /// <summary>
        /// Must list the same names as the keys registered in FillDelegatesList, or gets for a
        /// missing name fall through to the base class.
        /// </summary>
        private static string[] s_props = {"keypressed", "oldtext", "newtext"};

        #region Properties

        /// <summary>
        /// Lowercase getter-only twins of the settable properties; they return the same fields.
        /// </summary>
        public string keyPressed
        {
            get {return m_strKeyPress;}
        }

        public string oldText
        {
            get {return m_strOldText;}
        }

        public string newText
        {
            get {return m_strNewText;}
        }
        #endregion Properties
    }
}
