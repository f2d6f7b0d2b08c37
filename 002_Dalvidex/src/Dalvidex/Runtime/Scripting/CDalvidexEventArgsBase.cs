/*
 * Exposes an event's target name, data object item and arbitrary data to scripts as read-only
 * properties. FillDelegatesList maps the lowercase names to handlers that return the current field
 * values. FillTypeInfoList registers the same three as properties under capitalized names, and
 * WrapReadOnlyProperty rejects anything but a property get; the fields change only through the
 * public setters.
 */
using System;
using System.Linq;
using Windows.UI.Core;
using ParserLib;

using Dalvidex.Runtime.Scripting;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Runtime.Scripting
{
    public class CDalvidexEventArgsBase: CDalvidexRuntimeObjectBase
    {
        #region members
        /// <summary>
        /// Names accepted by WrapReadOnlyProperty, compared ignoring case, so "Target" and "target"
        /// both pass.
        /// </summary>
        private static string[] s_props = 
        {
            "target", "objitem", "data"
        };

        #endregion

        #region properties
        //target
        protected string        m_strTarget;
        public string Target
        {
            get {return m_strTarget;}
            set {m_strTarget=value;}
        }

        protected CDalvidexDataObject    m_objItem      = null;
        public CDalvidexDataObject ObjItem
        {
            get {return m_objItem;}
            set {m_objItem=value;}
        }

        protected object       m_data       = null;
        public object Data
        {
            get {return m_data;}
            set {m_data=value;}
        }
        #endregion

        #region protected functions
        public CDalvidexEventArgsBase(IScriptRuntime Runtime, CoreDispatcher Dispatcher, string ObjectName)
            : base(Runtime, Dispatcher, ObjectName)
        {
        }

        protected override void FillDelegatesList()
        {
            //target
            m_delegates["target"] = (f,t,p) =>
            {
                // The lambda reads the field when invoked, not when registered, so scripts see the
                // latest value.
                return WrapReadOnlyProperty(f,t,m_strTarget);
            };

            //objItem
            m_delegates["objitem"] = (f, t, p) =>
            {
                return WrapReadOnlyProperty(f, t, m_objItem);
            };

            //data
            m_delegates["data"] = (f,t,p) =>
            {
                return WrapReadOnlyProperty(f,t,m_data);
            };
        }

        protected override void FillTypeInfoList()
        {
            CDalvidexVBSTypeInfoHolder typenameinfo = null;

            //target
            typenameinfo = new CDalvidexVBSTypeInfoHolder("Target", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[typenameinfo.Name] = typenameinfo;

            //objitem
            typenameinfo = new CDalvidexVBSTypeInfoHolder("ObjItem", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[typenameinfo.Name] = typenameinfo;

            //data
            typenameinfo = new CDalvidexVBSTypeInfoHolder("Data", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[typenameinfo.Name] = typenameinfo;
        }

        /// <summary>
        /// Example: a get on "Data" returns PropValue, a set on "data" throws the read-only error,
        /// and a get on a name outside s_props throws the unknown-property error. Subclasses can
        /// override it.
        /// </summary>
        protected virtual object WrapReadOnlyProperty(string PropName, InvokeType CallType, object PropValue)
        {  
            if (CallType != InvokeType.INVOKE_TYPE_PROPERTY_GET)
                throw new Exception("VBS Runtime Error. Property is read-only");

            //we need to verify that this property belongs to this class
            if (!s_props.Contains(PropName, StringComparer.OrdinalIgnoreCase))
                throw new Exception("Unknown property: " + PropName);

            return PropValue;
        }


        #endregion

        #region public members
        /// <summary>
        /// Lowercase read-only mirrors of the properties above, returning the same fields.
        /// </summary>
        public string   target { get {return m_strTarget;} }
        public CDalvidexDataObject objItem { get { return m_objItem; } }
        public object   data { get { return m_data; } }
        #endregion
    }
}
