/*
 * Exposes two fixed system values, auto_time_zone and gmt_offset, both through name-keyed lookup
 * tables and as ordinary properties. The base class calls the two Fill overrides, which point the
 * instance at static tables, so every instance shares one delegate map and one type-info map. Both
 * lookups ignore case.
 */
using ParserLib;
using System;
using System.Collections.Generic;
using Windows.UI.Core;
using Dalvidex.Runtime.Scripting;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexSystemInfo : CDalvidexRuntimeObjectBase
    {
        /// <summary>
        /// The delegates ignore all their arguments and return the same result for any invoke type;
        /// gmt_offset is read on every call, so a change to the local zone shows up on the next
        /// call.
        /// </summary>
        private static Dictionary<string, CDalvidexRuntimeObjectBase.InternalStaticFunction> s_delegates = new Dictionary<string, CDalvidexRuntimeObjectBase.InternalStaticFunction>(StringComparer.OrdinalIgnoreCase)
        {
            { "auto_time_zone", (IRuntimeObject h, String s, InvokeType t, Object[] p) => {return -1;} },
            { "gmt_offset", (IRuntimeObject h, String s, InvokeType t, Object[] p) => {return TimeZoneInfo.Local.BaseUtcOffset.Hours;} },
        };

        /// <summary>
        /// Keys here must match those in s_delegates so each advertised property has a delegate
        /// behind it.
        /// </summary>
        private static Dictionary<string, CDalvidexVBSTypeInfoHolder> s_typeInfoList = new Dictionary<string, CDalvidexVBSTypeInfoHolder>(StringComparer.OrdinalIgnoreCase)
        {
            { "auto_time_zone", new CDalvidexVBSTypeInfoHolder("auto_time_zone", RuntimeTypeInfoType.RTTI_PROPERTY) },
            { "gmt_offset", new CDalvidexVBSTypeInfoHolder("gmt_offset", RuntimeTypeInfoType.RTTI_PROPERTY) },
        };


        public CDalvidexSystemInfo(IScriptRuntime Runtime, CoreDispatcher Dispatcher, string ObjectName)
            : base(Runtime, Dispatcher, ObjectName)
        {
        }

        protected override void FillDelegatesList()
        {
            // Assigns the shared static dictionary by reference, so a change made through
            // m_staticDelegates would be seen by all instances.
            m_staticDelegates = s_delegates;
        }

        protected override void FillTypeInfoList()
        {
            m_typeInfoList = s_typeInfoList;
        }


        #region System Info Constants
        public int AUTO_TIME_ZONE
        {
            get {return -1;}
        }


        public int GMT_OFFSET
        {
            // Only the whole-hour part of the standard offset is returned, without daylight
            // saving; for example +05:30 yields 5 and -03:30 yields -3.
            get {return TimeZoneInfo.Local.BaseUtcOffset.Hours;}
        }
        #endregion System Info Constants
    }
}
