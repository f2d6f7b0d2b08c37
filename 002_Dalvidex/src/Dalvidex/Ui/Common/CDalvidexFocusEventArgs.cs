/*
 * Event arguments that expose a focus flag to the script runtime as a read-only IsFocused
 * property. The two Fill overrides add an IsFocused entry to the base type-info and delegate
 * tables. The delegate sends reads through WrapReadOnlyProperty, which answers a property get on
 * that name from m_bIsFocused and passes every other request to the base class. The flag gets its
 * value through the C# IsFocused setter.
 */
using System;
using Windows.UI.Core;
using Windows.UI.Xaml;

using ParserLib;
using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Scripting;
using Dalvidex.Runtime.Core;

namespace Dalvidex.Ui.Common
{
    //Support for focus methods
    public class CDalvidexFocusEventArgs : CDalvidexEventArgsBase
    {
        protected bool m_bIsFocused;
        //------------------------------------------------------------
        public CDalvidexFocusEventArgs(IScriptRuntime Runtime, CoreDispatcher Dispatcher, String ObjectName) : base (Runtime, Dispatcher, ObjectName)
        {
        }
        //------------------------------------------------------------
        public bool IsFocused
        {
            get
            {
                return m_bIsFocused;
            }
            set
            {
                m_bIsFocused = value;
            }
        }

        //------------------------------------------------------------
        protected override void FillTypeInfoList()
        {
            base.FillTypeInfoList();

            // TypeInfo of ISFOCUSED property: READ-ONLY
            CDalvidexVBSTypeInfoHolder typeinfo = null;
            // Added after the base entries, so any base entry with the same name is replaced.
            typeinfo = new CDalvidexVBSTypeInfoHolder("IsFocused", RuntimeTypeInfoType.RTTI_PROPERTY);
            m_typeInfoList[typeinfo.Name] = typeinfo;
        }
        //------------------------------------------------------------
        protected override void FillDelegatesList()
        {
            base.FillDelegatesList();

            // The lambda reads m_bIsFocused when it is invoked, not when it is registered, so
            // scripts see later changes made through the IsFocused setter.
            m_delegates["isfocused"] = new CDalvidexRuntimeObjectBase.InternalFunction(
                (String f, InvokeType t, Object[] p) => { return WrapReadOnlyProperty(f, t, m_bIsFocused); }
                );
        }
        //------------------------------------------------------------
        protected override Object WrapReadOnlyProperty(String PropName, InvokeType CallType, Object PropValue)
        {
            // The name check ignores case. Any other name, or any call type other than a property
            // get, goes to the base implementation.
            if (PropName.Equals("isfocused", StringComparison.OrdinalIgnoreCase) && CallType == InvokeType.INVOKE_TYPE_PROPERTY_GET)
                return m_bIsFocused;
            else
                return base.WrapReadOnlyProperty(PropName, CallType, PropValue);
        }

        //------------------------------------------------------------
        public bool isFocused
        {
            get
            {
                return m_bIsFocused;
            }
        }

    }
}
