/*
 * Holds the layout and styling data for one property, group or frame of a data collection, and
 * resolves it for display. ReadVisualAttributes fills two attribute maps by running each reader of
 * a static delegate table against the collection: an edit map with no prefix and a list map with
 * the "grid-" prefix. Groups and frames use one table and plain fields another. The lookup helpers
 * try the prefixed attribute name first and the bare name second, and they replace values
 * containing "##" with a variable marker. GetVisualAttribute later picks a map by visibility mask,
 * turns those markers into live values from a host, and records which attributes depend on host
 * data.
 */
using System;
using System.Collections.Generic;
using Dalvidex.DalvidexUtils;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// Each instance describes one displayed entry: its relative line and position, its group and
    /// subgroup, its sort state and the visual attributes read from a collection.
    /// ReadVisualAttributes must run before GetVisualAttribute, DynamicAttrs or PropType are used,
    /// because the maps, the dynamic list and the type are only set there.
    /// </summary>
    public class CDalvidexPropData
    {
        /// <summary>
        /// Guards the lazy creation of, and writes to, the event declaration map in
        /// AddEventDeclaration.
        /// </summary>
        object m_locker;
        private string m_strPropName;
        private string m_strPropTitle;
        /// <summary>
        /// Set in ReadVisualAttributes to "group", "frame" or the collection's type code. The field
        /// readers compare it with codes such as "B", "Z" and "T", so it must be set before they
        /// run.
        /// </summary>
        private string m_strPropType;
        private int m_nRelativeLine;
        private int m_nRelativePosition;
        /// <summary>
        /// Group and subgroup are set only by the field constructor; the group/frame constructor
        /// leaves both at zero.
        /// </summary>
        private int m_group;
        private int m_subgroup;
        FieldSortType m_sortState;
        bool m_bHorizontalLayout = false;
        /// <summary>
        /// Backs Host; this class only stores it and never reads it itself.
        /// </summary>
        private CDalvidexDataObject m_obj;
        /// <summary>
        /// Maps an event name to its trimmed declaration, compared case-insensitively. It is
        /// created on the first non-empty declaration, so null means none were found, which is what
        /// HasEventDeclarations reports. ReadVisualAttributes does not clear it.
        /// </summary>
        private Dictionary<string, string> m_lstEventDeclarations;
        /// <summary>
        /// True only when set by the group/frame constructor. Setting IsContainer clears it, and
        /// that is how a container changes from group to frame.
        /// </summary>
        private bool m_bIsGroup;
        private bool m_bIsFixed;
        /// <summary>
        /// Drawer value passed to the group/frame constructor; it stays null for ordinary fields.
        /// </summary>
        private string m_sDrawer;
        private bool m_bIsContainer;
        /// <summary>
        /// Edit-view attributes (read with no prefix) and, on the next line, list-view attributes
        /// (read with the "grid-" prefix). Both are keyed by the delegate table keys and rebuilt on
        /// every ReadVisualAttributes call.
        /// </summary>
        private Dictionary<string, string> m_lstVisualEditAttrValues;
        private Dictionary<string, string> m_lstVisualListAttrValues;
        /// <summary>
        /// Names of attributes whose stored value was a property or frame marker that
        /// GetVisualAttribute resolved through a host. Filled lazily, with no duplicates.
        /// </summary>
        private List<string> m_lstDynamicAttrs;
        private string m_strViewMode;

        /// <summary>
        /// Stores Value under Key, falling back to Default when Value is empty, and stores nothing
        /// when both are empty, so an existing entry is kept. Example: Value "" with Default "0"
        /// stores "0"; Value "" with Default null leaves the map unchanged.
        /// </summary>
        public static void SetDictionaryValue(Dictionary<string, string> Destination, string Key, string Value, string Default = null)
        {
            if (CStringUtils.IsEmptyString(Value)) Value = Default;
            if (CStringUtils.IsEmptyString(Value)) return;
            Destination[Key] = Value;
        }

        /// <summary>
        /// Reads a frame attribute for FrameName, trying Prefix + AttrName first and AttrName
        /// second. With Prefix "grid-" and AttrName "x", the lookups are "grid-x" then "x". A found
        /// value containing "##" becomes the frame marker plus AttrName, which is the unprefixed
        /// name even when the prefixed lookup supplied the value. Any exception from the collection
        /// yields null.
        /// </summary>
        private static string GetCollFrameProperty(CDalvidexDataCollection Collection, string FrameName, string Prefix, string AttrName)
        {
            try
            {
                string Result = null;
                if (!CStringUtils.IsEmptyString(Prefix))
                    Result = Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, FrameName, Prefix + AttrName);
                // Reached both when no prefix was given and when the prefixed name had no value,
                // so a list-pass frame without a grid-specific value inherits its edit value.
                if (CStringUtils.IsEmptyString(Result))
                    Result = Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, FrameName, AttrName);
                if (!CStringUtils.IsEmptyString(Result)) 
                    Result = CheckVariableValue(Result, AttrName, VariableValueType.Frame);
                return Result;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Works like GetCollFrameProperty but over several attribute names in order, returning the
        /// first non-empty hit; each name is tried prefixed, then bare. With Prefix "grid-" and
        /// names A and B, the order is grid-A, A, grid-B, B. Unlike the single-name form, the
        /// marker uses the name that actually supplied the value, whether prefixed or not.
        /// </summary>
        private static string GetCollFrameProperties(CDalvidexDataCollection Collection, string FrameName, string Prefix, params string[] AttrNames)
        {
            try
            {
                // Result is only reassigned while it is empty, so carrying it across iterations
                // cannot leak a value from an earlier name. When nothing matches, the last empty
                // lookup result is returned.
                string Result = null;
                foreach (var AttrName in AttrNames)
                {
                    string sAttrName = AttrName;
                    if (!CStringUtils.IsEmptyString(Prefix)) 
                        Result = Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, FrameName, sAttrName = Prefix + AttrName);
                    if (CStringUtils.IsEmptyString(Result))
                        Result = Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, FrameName, sAttrName = AttrName);
                    if (!CStringUtils.IsEmptyString(Result))
                        return CheckVariableValue(Result, sAttrName, VariableValueType.Frame);
                }
                return Result;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Group counterpart of GetCollPropertyWithPrefix, using GroupId as the group key. It reads
        /// the prefixed name, then the bare one, and turns a "##" value into the group marker plus
        /// whichever name supplied it. Exceptions from the collection become null.
        /// </summary>
        private static string GetCollGroupProperty(CDalvidexDataCollection Collection, string GroupId, string Prefix, string AttrName)
        {
            try
            {
                string Result = null;
                string sAttrName = AttrName;
                if (!CStringUtils.IsEmptyString(Prefix))
                    Result = Collection.GroupPropertyValue(GroupId, sAttrName = Prefix + AttrName);
                if (CStringUtils.IsEmptyString(Result))
                    Result = Collection.GroupPropertyValue(GroupId, sAttrName = AttrName);
                if (!CStringUtils.IsEmptyString(Result))
                    Result = CheckVariableValue(Result, sAttrName, VariableValueType.Group);
                return Result;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads a collection-level attribute: the prefixed name first, then the bare name, then
        /// Default. No marker substitution happens here, so a "##" value is returned unchanged. An
        /// exception returns null, not Default.
        /// </summary>
        public static string GetCollHeaderPropertyWithPrefix(CDalvidexDataCollection Collection, string AttrName, string Prefix, string Default = "")
        {
            try
            {
                string Result = null;
                string sAttrName = AttrName;
                if (!CStringUtils.IsEmptyString(Prefix))
                    Result = Collection.CollPropertyValue(sAttrName = Prefix + AttrName);
                if (CStringUtils.IsEmptyString(Result))
                    Result = Collection.CollPropertyValue(sAttrName = AttrName);
                // Default applies only after both names were tried; with the default argument an
                // empty string is returned.
                if (CStringUtils.IsEmptyString(Result))
                    Result = Default;
                return Result;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Main field lookup used by the attribute readers. It reads the field attribute of
        /// PropName prefixed, then bare, and converts a "##" value into the property marker plus
        /// the name that supplied it. In the list pass, a field without a grid-specific value
        /// therefore inherits its edit value. Exceptions yield null.
        /// </summary>
        public static string GetCollPropertyWithPrefix(CDalvidexDataCollection Collection, string PropName, string AttrName, string Prefix)
        {
            try
            {
                string Result = null;
                string sAttrName = AttrName;
                if (!CStringUtils.IsEmptyString(Prefix))
                    Result = Collection.FieldPropertyValue(PropName, sAttrName = Prefix + AttrName);
                if (CStringUtils.IsEmptyString(Result))
                    Result = Collection.FieldPropertyValue(PropName, sAttrName = AttrName);
                if (!CStringUtils.IsEmptyString(Result))
                    Result = CheckVariableValue(Result, sAttrName, VariableValueType.Prop);
                return Result;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Tries each attribute name in order through GetCollPropertyWithPrefix and returns the
        /// first non-empty value, so earlier, more specific names override later, more general
        /// ones. When nothing matches, the result for the last name is returned, which may be null
        /// or empty.
        /// </summary>
        public static string GetCollPropertiesWithPrefix(CDalvidexDataCollection Collection, string PropName, string Prefix, params string[] AttrNames)
        {
            string Result = null;
            try
            {
                // An exception in one lookup is already caught inside GetCollPropertyWithPrefix
                // and returned as null, so the loop moves on to the next name. The catch below
                // only covers failures outside that call.
                for (int i = 0; i < AttrNames.Length; ++i)
                {
                    Result = GetCollPropertyWithPrefix(Collection, PropName, AttrNames[i], Prefix);
                    if (!CStringUtils.IsEmptyString(Result))
                        break;
                }
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(typeof(CDalvidexPropData), "DalvidexCss::getStringValueFromObjectAttrs error: {0}", e.Message);
            }
            return Result;
        }

        /// <summary>
        /// Selects which marker prefix CheckVariableValue puts in front of a value.
        /// </summary>
        internal enum VariableValueType
        {
            Prop,
            Group,
            Frame
        }
        /// <summary>
        /// A value containing "##" anywhere is treated as a variable rather than a literal. It is
        /// replaced by the marker prefix for ValType followed by AttrName, and GetVisualAttribute
        /// later strips the marker and fetches the real value from a host. Any other value is
        /// returned unchanged. Value must not be null; every caller in this class checks for
        /// emptiness first.
        /// </summary>
        internal static string CheckVariableValue(string Value, string AttrName, VariableValueType ValType = VariableValueType.Prop)
        {
            if (Value.IndexOf("##", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                switch (ValType)
                {
                    case VariableValueType.Prop:
                        return CDalvidexObject.VAR_PROP_PREFIX + AttrName;
                    case VariableValueType.Frame:
                        return CDalvidexObject.VAR_FRAME_PREFIX + AttrName;
                    case VariableValueType.Group:
                        return CDalvidexObject.VAR_GROUP_PREFIX + AttrName;
                }
            }
            return Value;
        }

        /// <summary>
        /// Constructor for an ordinary field placed at a relative line and position inside a group
        /// and subgroup. The entry is neither group nor container, so ReadVisualAttributes takes
        /// its type from the collection and uses the field reader table.
        /// </summary>
        public CDalvidexPropData(string propName, string propTitle, int relativeLine, int relativePosition, int group, int subgroup)
        {
            m_strPropName = propName;
            m_nRelativeLine = relativeLine;
            m_nRelativePosition = relativePosition;
            m_group = group;
            m_subgroup = subgroup;
            m_sortState = FieldSortType.SortNone;
            m_strPropTitle = propTitle;
            m_bHorizontalLayout = false;
            m_locker = new object();
        }

        /// <summary>
        /// Constructor for a group or frame entry. It marks the entry as both group and container,
        /// so the group/frame table is used, and leaves group and subgroup at zero.
        /// </summary>
        public CDalvidexPropData(string propName, string propTitle, int relativeLine, int relativePosition, bool isfixed, string sdrawer)
        {
            m_strPropName = propName;
            m_nRelativeLine = relativeLine;
            m_nRelativePosition = relativePosition;
            m_sortState = FieldSortType.SortNone;
            m_strPropTitle = propTitle;
            m_bHorizontalLayout = false;
            m_locker = new object();
            // Both flags start true. Setting IsContainer afterwards clears the group flag and
            // turns the entry into a frame.
            m_bIsGroup = m_bIsContainer = true;
            m_bIsFixed = isfixed;
            m_sDrawer = sdrawer;
        }

        public string PropName
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_strPropName; }
        }
        public int RelativeLine
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_nRelativeLine; }
        }
        /// <summary>
        /// Null until ReadVisualAttributes runs.
        /// </summary>
        public string PropType
        {
            get { return m_strPropType; }
        }
        public int RelativePosition
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_nRelativePosition; }
        }
        public int Group
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_group; }
        }
        public int SubGroup
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_subgroup; }
        }
        public FieldSortType SortState
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_sortState; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_sortState = value; }
        }
        public string PropTitle
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_strPropTitle; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_strPropTitle = value; }
        }
        public bool HorizontalLayout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_bHorizontalLayout; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_bHorizontalLayout = value; }
        }
        public CDalvidexDataObject Host
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_obj; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_obj = value; }
        }
        /// <summary>
        /// Setting this property to either value also clears IsGroup. A group therefore becomes a
        /// frame through IsContainer = true, and this class cannot make it a group again.
        /// </summary>
        public bool IsContainer
        {
            get { return m_bIsContainer; }
            set { m_bIsContainer = value; m_bIsGroup = false; }
        }
        public bool IsGroup
        {
            get { return m_bIsGroup; }
        }
        public bool IsFixed
        {
            get { return m_bIsFixed; }
        }
        public string DrawerOrientation
        {
            get { return m_sDrawer; }
        }
        /// <summary>
        /// These settable values are stored for other code; nothing in this class reads them.
        /// </summary>
        public int Visibility { get; set; }
        public bool Sortable{ get; set; }
        public CFormulaParser DisableVisible{get; set; }
        public CFormulaParser DisableEdit{ get; set; }

        public CDalvidexViewLayout OwnerLayout{ get;  set; }
        /// <summary>
        /// Null before the first ReadVisualAttributes call. Afterwards it lists the attributes that
        /// GetVisualAttribute resolved from host data.
        /// </summary>
        public List<string> DynamicAttrs { get { return m_lstDynamicAttrs; } }
        public bool HasEventDeclarations { get { return m_lstEventDeclarations != null; } }
        public string ViewMode { get { return m_strViewMode; } }

        /// <summary>
        /// Loads all visual attributes for this entry from Collection. Both maps and the dynamic
        /// list are replaced, so calling this again discards earlier values, while event
        /// declarations are kept and overwritten by name. Any exception stops the remaining readers
        /// and is only logged, which can leave the maps partly filled.
        /// </summary>
        public void ReadVisualAttributes(CDalvidexDataCollection Collection)
        {
            try
            {
                m_lstVisualEditAttrValues = new Dictionary<string, string>();
                m_lstVisualListAttrValues = new Dictionary<string, string>();
                m_lstDynamicAttrs = new List<string>();
                // Groups are tested before containers because the group/frame constructor sets
                // both flags. The type must be settled before the readers run, since the field
                // readers compare it with type codes.
                if (m_bIsGroup)
                    m_strPropType = "group";
                else
                if (m_bIsContainer)
                    m_strPropType = "frame";
                else
                    m_strPropType = Collection.PropType(m_strPropName);
                // Read bare, without a prefix or marker substitution, unlike the table lookups.
                m_strViewMode = Collection.FieldPropertyValue(m_strPropName, Utils.PROP_ATTR_VIEWMODE);

                // The edit pass runs first, and it is the only pass in which the event readers
                // act, because they skip any non-empty prefix.
                ReadEditVisualAttributes(Collection);
                ReadListVisualAttributes(Collection);
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexPropData::ReadVisualAttributes failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// Runs every reader of the chosen table with the "grid-" prefix into the list map.
        /// Containers, groups included, use the group/frame table; everything else uses the field
        /// table.
        /// </summary>
        private void ReadListVisualAttributes(CDalvidexDataCollection Collection)
        {
            Dictionary<string, ReadSingleAttribute> Dic = s_attrDelegates;
            if (m_bIsContainer)
                Dic = s_groupAndFrameDelegates;
            foreach (var EditAttrName in Dic)
                EditAttrName.Value(Collection, this, m_lstVisualListAttrValues, EditAttrName.Key, "grid-");
        }

        /// <summary>
        /// Runs the same readers with an empty prefix into the edit map, so the prefixed lookup
        /// step is skipped. String.Empty matters here because TextBGColorDisable and
        /// TextBGColorFocus read pfx.Length, and a null prefix would throw there.
        /// </summary>
        private void ReadEditVisualAttributes(CDalvidexDataCollection Collection)
        {
            Dictionary<string, ReadSingleAttribute> Dic = s_attrDelegates;
            if (m_bIsContainer)
                Dic = s_groupAndFrameDelegates;
            foreach (var EditAttrName in Dic)
                EditAttrName.Value(Collection, this, m_lstVisualEditAttrValues, EditAttrName.Key, String.Empty);
        }

        /// <summary>
        /// Stores a trimmed declaration under EventName, replacing any earlier one. Empty
        /// declarations are ignored, so the map only comes into existence once a real declaration
        /// is found.
        /// </summary>
        private void AddEventDeclaration(string EventName, string Declaration)
        {
            if (!CStringUtils.IsEmptyString(Declaration))
            {
                lock (m_locker)
                {
                    if (m_lstEventDeclarations == null)
                        m_lstEventDeclarations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    m_lstEventDeclarations[EventName] = Declaration.Trim();
                }
            }
        }
        /// <summary>
        /// Returns null when no declarations exist, or when EventName (matched case-insensitively)
        /// has none.
        /// </summary>
        public string GetEventDeclaration(string EventName)
        {
            if (m_lstEventDeclarations == null)
                return null;
            string Result;
            m_lstEventDeclarations.TryGetValue(EventName, out Result);
            return Result;
        }
        /// <summary>
        /// Returns one attribute for display. Any list or content bit in VisibilityMask selects the
        /// list map; otherwise the edit map is used. A missing key gives an empty string, which is
        /// returned at once. With a Host, a property or frame marker is replaced by the host's
        /// current value and AttrName is recorded in DynamicAttrs; a group marker is only stripped.
        /// Without a Host, markers are returned as stored.
        /// </summary>
        public string GetVisualAttribute(IDalvidexDataHolder Host, int VisibilityMask, string AttrName)
        {
            string Value;
            if (((VisibilityMask & Utils.MASK_LIST_VISIBLE) != 0) || ((VisibilityMask & Utils.MASK_CONTENT_VISIBLE) != 0))
            {
                if (!m_lstVisualListAttrValues.TryGetValue(AttrName, out Value))
                    Value = String.Empty;
            }
            else
            {
                if (!m_lstVisualEditAttrValues.TryGetValue(AttrName, out Value))
                    Value = String.Empty;
            }

            // An empty value skips both marker handling and the null check below.
            if (CStringUtils.IsEmptyString(Value))
                return Value;

            if (Host != null)
            {
                // Property marker: the text after the first three characters is the field
                // attribute to ask the host for. This relies on each marker prefix being exactly
                // three characters long.
                if (Value.StartsWith(CDalvidexObject.VAR_PROP_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    string sPropName = Value.Right(Value.Length - 3);
                    // The host is asked up to five times, with Wait(10) after each null answer. If
                    // all five answers are null, Value is still null when it reaches SafeToString.
                    for (int i=0; i<5; ++i)
                    {
                        if ((Value = Host.FieldPropertyValue(m_strPropName, sPropName, true, true)) != null)
                            break;
                        CDalvidexThreadingUtils.Wait(10);
                    }
                    // Recorded once per attribute name, so DynamicAttrs lists each host-dependent
                    // attribute a single time however often it is read.
                    if (!m_lstDynamicAttrs.Contains(AttrName))
                        m_lstDynamicAttrs.Add(AttrName);
                    Value = CStringUtils.SafeToString(Value);
                }
                else
                if (Value.StartsWith(CDalvidexObject.VAR_FRAME_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    // Frame marker: the stripped name is read from the host as a frame attribute
                    // under this entry's name, with no retries.
                    Value = Value.Right(Value.Length - 3);
                    Value = Host.NodePropertyValue(Utils.PROP_ATTR_FRAME, m_strPropName, Value);
                    if (!m_lstDynamicAttrs.Contains(AttrName))
                        m_lstDynamicAttrs.Add(AttrName);
                }
                else
                if (Value.StartsWith(CDalvidexObject.VAR_GROUP_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    // Group marker: only stripped. The remaining name itself becomes the value and
                    // is not recorded as dynamic.
                    Value = Value.Right(Value.Length - 3);
                }
            }

            // Breaks into an attached debugger when a host lookup left the value null; the null is
            // still returned.
            if (Value == null)
                Debugger.Break();
            return Value;
        }
        /// <summary>
        /// Appends the property name in brackets to the default type name, for example
        /// "Dalvidex.Runtime.Core.CDalvidexPropData [Amount]" for a property named Amount.
        /// </summary>
        public override string ToString()
        {
            string Result = base.ToString();
            if (!CStringUtils.IsEmptyString(m_strPropName))
                Result += " [" + m_strPropName + "]";
            return Result;
        }

        /// <summary>
        /// Signature of every table entry. A reader takes data from Collection for PropData and
        /// writes into Destination under AttrName, which is the table key. Prefix is empty in the
        /// edit pass and "grid-" in the list pass. Some entries register events or write extra keys
        /// instead.
        /// </summary>
        private delegate void ReadSingleAttribute(CDalvidexDataCollection Collection, CDalvidexPropData PropData, Dictionary<string, string> Destination, string AttrName, string Prefix);
        /// <summary>
        /// Readers for groups and frames, chosen whenever IsContainer is true.
        /// </summary>
        static Dictionary<string, ReadSingleAttribute> s_groupAndFrameDelegates;
        /// <summary>
        /// Readers for ordinary fields.
        /// </summary>
        static Dictionary<string, ReadSingleAttribute> s_attrDelegates;

        /// <summary>
        /// Builds both tables once, before the class is first used. Keys must be unique within each
        /// table, because a duplicate would make the collection initializer throw and leave the
        /// type unusable. The table keys are also the names stored in the maps, so they are the
        /// names GetVisualAttribute can find.
        /// </summary>
        static CDalvidexPropData()
        {
            #region Static Initialization for s_groupAndFrameDelegates
            // Frame entries (IsGroup false) read frame attributes under their own name, and group
            // entries read group attributes. A group gets only Align, FrameBgColor,
            // FrameForecolor, FrameFontBold, Icon, Width, Height, Orientation, Scroll,
            // CornerRadius and TextCornerRadius. Every other reader here writes nothing for
            // groups.
            s_groupAndFrameDelegates = new Dictionary<string, ReadSingleAttribute>
            {
                {  "ParentFrame",      (c, pd, d, att, pfx) => {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_FRAME), null); } },
                {  "FrameBox",          (c, pd, d, att, pfx) => {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_FRAMEBOX), null); } },
                {  "BorderWidth",      (c, pd, d, att, pfx) => {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BORDER_WIDTH), null); } },
                {  "Align",             (c, pd, d, att, pfx) => {  
                                                                                    // Both kinds default to left and top joined by "|",
                                                                                    // so Align is present for every container after a
                                                                                    // successful read.
                                                                                    if (!pd.IsGroup) 
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_ALIGN), Utils.ALIGN_LEFT + "|" + Utils.ALIGN_TOP);
                                                                                    else
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_ALIGN), Utils.ALIGN_LEFT + "|" + Utils.ALIGN_TOP);
                                                                                }
                },
                {  "FrameBgColor",     (c, pd, d, att, pfx) => {
                                                                                    // A group's background falls back to the
                                                                                    // collection-level background, itself tried prefixed
                                                                                    // then bare. That fallback's own default is
                                                                                    // "#FFFFFFFF" for a non-fixed group and the
                                                                                    // transparent color for a fixed one. Frames fall
                                                                                    // straight back to transparent. The fallback lookup
                                                                                    // runs even when the group has its own value,
                                                                                    // because arguments are evaluated before
                                                                                    // SetDictionaryValue.
                                                                                    if (pd.IsGroup)
                                                                                    {
                                                                                        if (!pd.IsFixed)
                                                                                            SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BGCOLOR), GetCollHeaderPropertyWithPrefix(c, Utils.PROP_ATTR_BGCOLOR, pfx, "#FFFFFFFF"));
                                                                                        else
                                                                                            SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BGCOLOR), GetCollHeaderPropertyWithPrefix(c, Utils.PROP_ATTR_BGCOLOR, pfx, Utils.COLOR_TRANSPARENT));
                                                                                    }
                                                                                    else
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BGCOLOR), Utils.COLOR_TRANSPARENT);
                                                                                }
                },
                {  "FrameForecolor",   (c, pd, d, att, pfx) => {  
                                                                                    // Both kinds default to the opaque black constant,
                                                                                    // so this key is always written.
                                                                                    if (pd.IsGroup)
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_FORECOLOR), Utils.COLOR_BLACK_NOTRANSPARENT);
                                                                                    else
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_FORECOLOR), Utils.COLOR_BLACK_NOTRANSPARENT);
                                                                                }
                },
                {  "FrameFontBold",        (c, pd, d, att, pfx) =>  { if (pd.IsGroup)
                                                                                    SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONT_BOLD), null);
                                                                                else
                                                                                    SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONT_BOLD), null); 
                                                                                } 
                },
                {  "LabelFontUnderline",       (c, pd, d, att, pfx) =>  {  
                                                                                    if (!pd.IsGroup) 
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONT_UNDERLINE), null); 
                                                                                } 
                },
                {  "LabelFontItalic",      (c, pd, d, att, pfx) =>  {
                                                                                    if (!pd.IsGroup) 
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONT_ITALIC), null);
                                                                                } 
                },
                {  "LabelShadow",      (c, pd, d, att, pfx) => {
                                                                                    if (!pd.IsGroup)
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELSHADOW), null) ;
                                                                                } 
                },
                {  "LabelFontSize",    (c, pd, d, att, pfx) =>  { 
                                                                                    // Tries the label font size, then the general font
                                                                                    // size, each prefixed first, and defaults to "8".
                                                                                    if (!pd.IsGroup)
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperties(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONTSIZE, Utils.PROP_ATTR_FONTSIZE), "8"); 
                                                                                } 
                },
                {  "ZOrder",           (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_ZORDER), "-1"); } },
                {  "LeftMargin",          (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_LMARGIN), "0"); } },
                {  "RightMargin",          (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_RMARGIN), "0"); } },
                {  "TopMargin",          (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_TMARGIN), "0"); } },
                {  "BottomMargin",          (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BMARGIN), "0"); } },
                {  "LeftPadding",   (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_LMARGIN_INSIDE), "0"); } },
                {  "RightPadding",   (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_RMARGIN_INSIDE), "0"); } },
                {  "TopPadding",   (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_TMARGIN_INSIDE), "0"); } },
                {  "BottomPadding",   (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BMARGIN_INSIDE), "0"); } },
                {  "Icon",              (c, pd, d, att, pfx) =>  {  
                                                                                    // Icon, Width and Height read the same attribute
                                                                                    // name from either the frame or the group source.
                                                                                    // They have no default, so they are absent when
                                                                                    // unset.
                                                                                    if (!pd.IsGroup) 
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_IMAGENBK), null); 
                                                                                    else 
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_IMAGENBK), null);
                                                                                } 
                },
                {  "Width",            (c, pd, d, att, pfx) =>  {  
                                                                                    if (!pd.IsGroup) 
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_WIDTH), null);
                                                                                    else
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_WIDTH), null);
                                                                                } 
                },
                {  "Height",           (c, pd, d, att, pfx) =>  {  
                                                                                    if (!pd.IsGroup) 
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_HEIGHT), null);
                                                                                    else
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_HEIGHT), null);
                                                                                } 
                },
                {  "Orientation",      (c, pd, d, att, pfx) =>  {  
                                                                                    // Orientation and Scroll use different attribute
                                                                                    // names for frames and for groups, so a group value
                                                                                    // stored under the frame name is not seen.
                                                                                    if (!pd.IsGroup) 
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.FRAME_ATTR_ORIENTATION), null);
                                                                                    else 
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.GROUP_ATTR_ORIENTATION), null);
                                                                                } 
                },
                {  "Scroll",           (c, pd, d, att, pfx) =>  {  
                                                                                    if (!pd.IsGroup) 
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.FRAME_ATTR_SCROLL), null);
                                                                                    else
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_SCROLL), null);
                                                                                } 
                },
                {  "TextBorder",         (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BORDER), null); } },
                {  "TextBorderLeft",    (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BORDER_LEFT), null); } },
                {  "BorderColor",       (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BORDER_COLOR), null); } },
                {  "TextBorderColor",       (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_BORDER_COLOR), null); } },
                {  "TextBorderTop",    (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BORDER_TOP), null); } },
                {  "TextBorderRight",  (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BORDER_RIGHT), null); } },
                {  "TextBorderBottom", (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BORDER_BOTTOM), null); } },
                {  "NewLine",            (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_NEWLINE), null); } },
                {  "TransitionIn",       (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_ANIMATION_IN), null); } },
                {  "TransitionOut",      (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_ANIMATION_OUT), null); } },
                {  "DragArea",               (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_DRAG_AREA), null); } },
                {  "DragEnabled",        (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_DRAG_ENABLED), null); } },
                {  "DropTarget",               (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_DROP_TARGET), null); } },
                {  "IgnoreTouchOnTransparent",     (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_IGNORE_TOUCH_TRANSPARENT), null); } },
                {  "BlendBgColor",      (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_BLEND_BGCOLOR), null); } },
                {  "TransitionInDelay",  (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_ANIMATIONIN_DELAY), null); } },
                {  "TransitionOutDelay", (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_ANIMATIONOUT_DELAY), null); } },
                {  "Left",               (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_LEFT), null); } },
                {  "Top",                (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup) SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, Utils.PROP_ATTR_TOP), null); } },
                {  "EventOnScroll",    (c, pd, d, att, pfx) =>  {  if (!pd.IsGroup)
                                                                                    {
                                                                                        // Only in the edit pass: the onscroll declaration is
                                                                                        // registered as an event under the key EventOnScroll
                                                                                        // instead of being stored as an attribute. The list
                                                                                        // pass does nothing here.
                                                                                        if (CStringUtils.IsEmptyString(pfx))
                                                                                            pd.AddEventDeclaration(att, GetCollFrameProperty(c, pd.PropName, pfx, "onscroll")); 
                                                                                    }
                                                                            } },
                {  "CornerRadius",    (c, pd, d, att, pfx) =>  {  
                                                                                    // The corner radii use literal attribute names
                                                                                    // rather than Utils constants; groups read them from
                                                                                    // the group source.
                                                                                    if (!pd.IsGroup)
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, "border-corner-radius"), null);
                                                                                    else
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, "border-corner-radius"), null);
                                                                                } 
                },
                {  "TextCornerRadius", (c, pd, d, att, pfx) =>  {  
                                                                                    if (!pd.IsGroup)
                                                                                        SetDictionaryValue(d, att, GetCollFrameProperty(c, pd.PropName, pfx, "text-border-corner-radius"), null);
                                                                                    else
                                                                                        SetDictionaryValue(d, att, GetCollGroupProperty(c, pd.PropName, pfx, "text-border-corner-radius"), null);
                                                                                } 
                },
            };
            #endregion
            #region Static Initialization for s_attrDelegates
            // Field readers. Entries that assign d[att] directly after a fallback always write,
            // even an empty result. Entries that go through SetDictionaryValue skip empty values
            // unless they name a default. Entries that test PropType rely on ReadVisualAttributes
            // having set it.
            s_attrDelegates = new Dictionary<string, ReadSingleAttribute>
            {
                {  "ImgDisabled",      (c, pd, d, att, pfx) => { string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_IMAGEDISABLED, pfx); if (!CStringUtils.IsEmptyString(Val)) d[att] = Val; } },
                {  "ImgSpinner",       (c, pd, d, att, pfx) => { string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_IMAGESPINNER, pfx); if (!CStringUtils.IsEmptyString(Val)) d[att] = Val; } },
                {  "LabelBox",         (c, pd, d, att, pfx) => { string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LABELBOX, pfx); if (!CStringUtils.IsEmptyString(Val)) d[att] = Val; } },
                {  "LabelForeColor",   (c, pd, d, att, pfx) => { 
                                                                                    // Falls back to the opaque black constant, so
                                                                                    // LabelForeColor is always written.
                                                                                    string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_FORECOLOR, pfx); 
                                                                                    if (CStringUtils.IsEmptyString(Val))
                                                                                        Val = Utils.COLOR_BLACK_NOTRANSPARENT; 
                                                                                    d[att] = Val; 
                                                                                } 
                },
                {  "TextForecolorEnable", (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_FORECOLOR, Utils.PROP_ATTR_FORECOLOR);
                                                                               // Falls back to black when neither the text fore
                                                                               // color nor the general fore color is set.
                                                                               if (CStringUtils.IsEmptyString(Val)) Val = Utils.COLOR_BLACK;   d[att] = Val;  } },
                {  "TextForecolorDisable", (c, pd, d, att, pfx) => { 
                                                                                    // The disabled and focus colors chain from most to
                                                                                    // least specific: the state color, then the text
                                                                                    // color, then the general fore color. In the list
                                                                                    // pass these three names make six lookups, each name
                                                                                    // tried prefixed then bare.
                                                                                    string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_FORECOLOR_DISABLED, Utils.PROP_ATTR_TEXT_FORECOLOR, Utils.PROP_ATTR_FORECOLOR);
                                                                                    if (CStringUtils.IsEmptyString(Val)) Val = Utils.COLOR_BLACK;
                                                                                    d[att] = Val;  } },
                {  "TextForecolorFocus",  (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_FORECOLOR_FOCUS, Utils.PROP_ATTR_TEXT_FORECOLOR, Utils.PROP_ATTR_FORECOLOR);
                                                                               // Focus text falls back to blue instead of black.
                                                                               if (CStringUtils.IsEmptyString(Val)) Val = Utils.COLOR_BLUE;   d[att] = Val;  } },
                {  "LabelBGcolor",     (c, pd, d, att, pfx) => {  
                                                                                    // The label background falls back to "#00000000" for
                                                                                    // every type except "B", which stores the empty
                                                                                    // lookup result itself under the key.
                                                                                    string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LABEL_BGCOLOR, Utils.PROP_ATTR_BGCOLOR); 
                                                                                    if (CStringUtils.IsEmptyString(Val) && !pd.PropType.Equals("B", StringComparison.OrdinalIgnoreCase))
                                                                                        Val = "#00000000";   
                                                                                    d[att] = Val;  
                                                                                } 
                },
                {  "TextBGColorEnable",   (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_BGCOLOR, Utils.PROP_ATTR_BGCOLOR);
                                                                                                                // Falls back to the transparent constant.
                                                                                                                if (CStringUtils.IsEmptyString(Val)) Val = Utils.COLOR_TRANSPARENT;

                                                                                                                d[att] = Val;  } },
                {  "TextBGColorDisable",  (c, pd, d, att, pfx) => {  
                                                                                    // When nothing is set, the list pass (non-empty
                                                                                    // prefix) uses the transparent constant and the edit
                                                                                    // pass uses the literal "#00000000".
                                                                                    string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_BGCOLOR_DISABLED, Utils.PROP_ATTR_TEXT_BGCOLOR, Utils.PROP_ATTR_BGCOLOR);
                                                                                    if (CStringUtils.IsEmptyString(Val))
                                                                                        Val = pfx.Length > 0 ? Utils.COLOR_TRANSPARENT : "#00000000";  
                                                                                                                d[att] = Val;  
                                                                                } 
                },
                {  "TextBGColorFocus",    (c, pd, d, att, pfx) =>  {   
                                                                                    string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_BGCOLOR_FOCUS, Utils.PROP_ATTR_TEXT_BGCOLOR, Utils.PROP_ATTR_BGCOLOR);
                                                                                    // Same chain for focus. The edit-pass default is the
                                                                                    // literal "#AAE6E6FA", and the list pass again uses
                                                                                    // transparent.
                                                                                    if (CStringUtils.IsEmptyString(Val))
                                                                                        Val = pfx.Length > 0 ? Utils.COLOR_TRANSPARENT : "#AAE6E6FA";
                                                                                    d[att] = Val;  
                                                                                } 
                },
                {  "LabelFontBold",       (c, pd, d, att, pfx) => {   
                                                                                    // Label font style and name prefer the
                                                                                    // label-specific attribute and fall back to the
                                                                                    // general font attribute. Nothing is written when
                                                                                    // both are unset.
                                                                                    string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONT_BOLD, Utils.PROP_ATTR_FONTBOLD);
                                                                                    if (!CStringUtils.IsEmptyString(Val))
                                                                                        d[att] = Val;  
                                                                                } 
                },
                {  "LabelFontUnderline", (c, pd, d, att, pfx) => {  
                                                                                    string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONT_UNDERLINE, Utils.PROP_ATTR_FONTUNDER);
                                                                                    if (!CStringUtils.IsEmptyString(Val))
                                                                                        d[att] = Val;  
                                                                                } 
                },
                {  "LabelFontItalic",    (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONT_ITALIC, Utils.PROP_ATTR_FONTITALIC);
                                                                                                                if (!CStringUtils.IsEmptyString(Val)) d[att] = Val;  } },
                {  "LabelFontName",      (c, pd, d, att, pfx) => {  
                                                                                    string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONT_NAME, Utils.PROP_ATTR_FONTNAME);
                                                                                    if (!CStringUtils.IsEmptyString(Val))
                                                                                        d[att] = Val;  
                                                                                } 
                },
                {  "LabelShadow",         (c, pd, d, att, pfx) =>  {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LABELSHADOW, pfx);
                                                                                    if (!CStringUtils.IsEmptyString(Val)) d[att] = Val;  
                                                                               } },
                {  "TextShadow",         (c, pd, d, att, pfx) =>  {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LABELSHADOW, pfx);
                                                                                                                if (!CStringUtils.IsEmptyString(Val)) d[att] = Val;  } },
                {  "LabelFontSize",      (c, pd, d, att, pfx) =>  {  string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELFONTSIZE, Utils.PROP_ATTR_FONTSIZE);
                                                                                    // Default size is "8", the same as the frame table's
                                                                                    // LabelFontSize.
                                                                                    if (CStringUtils.IsEmptyString(Val))
                                                                                        Val = "8";
                                                                                    d[att] = Val;  
                                                                                } 
                },
                {  "LabelAlign",          (c, pd, d, att, pfx) => { 
                                                                                    // Label alignment prefers the label-specific
                                                                                    // attribute, then the general align. If neither is
                                                                                    // set, type "B" is centered and every other type is
                                                                                    // left aligned.
                                                                                    string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LABEL_ALIGN, Utils.PROP_ATTR_ALIGN);
                                                                                    if (CStringUtils.IsEmptyString(Val))
                                                                                    {
                                                                                        if (pd.PropType.Equals("B", System.StringComparison.OrdinalIgnoreCase))
                                                                                            Val = Utils.ALIGN_CENTER;
                                                                                        else
                                                                                            Val = Utils.ALIGN_LEFT;
                                                                                    }
                                                                                    d[att] = Val;  } },
                {  "TextAlign",          (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_ALIGN, Utils.PROP_ATTR_ALIGN);
                                                                               if (!CStringUtils.IsEmptyString(Val))
                                                                                   d[att] = Val;  } },
                {  "LabelWrap",           (c, pd, d, att, pfx) => { string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LABEL_WRAP, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "Lines",               (c, pd, d, att, pfx) => {  
                                                                                    // Lines defaults to the content-lines default for
                                                                                    // type "Z" and to "0" for every other type.
                                                                                    string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LINES, pfx);
                                                                                    if (CStringUtils.IsEmptyString(Val))
                                                                                    {
                                                                                        if (pd.PropType.Equals("Z", System.StringComparison.OrdinalIgnoreCase))
                                                                                            Val = Utils.PROP_DEFAULT_CONTENTLINES_STRING;
                                                                                        else
                                                                                            Val = "0";
                                                                                    }
                                                                                    d[att] = Val;
                                                                                } 
                },
                {  "FixedLines",         (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_FIXED_LINES, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "LabelWidth",          (c, pd, d, att, pfx) =>  { 
                                                                                    // LH is true in the list pass. There, if the field's
                                                                                    // grid-header flag (read bare, default false) is
                                                                                    // true, the label width stays "0" with no lookup.
                                                                                    // Otherwise the width is looked up. When it is
                                                                                    // missing, the default width is used and
                                                                                    // "HasLabelWidth" = "false" is written beside it.
                                                                                    // That key is only ever set to false, so its absence
                                                                                    // means a width was found or the grid header
                                                                                    // suppressed the lookup.
                                                                                    bool LH = !CStringUtils.IsEmptyString(pfx);
                                                                                    string Val = "0";
                                                                                    if (!LH || LH && !CStringUtils.ParseBoolValue(c.FieldPropertyValue(pd.PropName, Utils.PROP_ATTR_GRID_HEADER), false))
                                                                                    {
                                                                                        Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LABELWIDTH, pfx);
                                                                                        if (CStringUtils.IsEmptyString(Val))
                                                                                        {
                                                                                            Val = Utils.PROP_DEFAULT_LABELWIDTH_STRING;
                                                                                            d["HasLabelWidth"] = "false";
                                                                                        }
                                                                                    }
                                                                                    d[att] = Val;
                                                                                }
                },
                {  "ForceOnchange",       (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_FORCEONCHANGE, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "BorderWidth",          (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_BORDER_WIDTH, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "BorderColor",          (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_BORDER_COLOR, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "TextBorderColor",      (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_TEXT_BORDER_COLOR, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "TextBorder",           (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, pd.PropType.Equals("B") ? Utils.PROP_ATTR_BORDER : Utils.PROP_ATTR_TEXT_BORDER, pfx);
                                                                               // The lookup picks the plain border attributes for
                                                                               // type "B" and the text-border ones otherwise, using
                                                                               // an exact, case-sensitive match. The same choice is
                                                                               // made for each side below.
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "TextBorderLeft",       (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, pd.PropType.Equals("B") ? Utils.PROP_ATTR_BORDER_LEFT : Utils.PROP_ATTR_TEXT_BORDER_LEFT, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "TextBorderTop",        (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, pd.PropType.Equals("B") ? Utils.PROP_ATTR_BORDER_TOP : Utils.PROP_ATTR_TEXT_BORDER_TOP, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "TextBorderRight",      (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, pd.PropType.Equals("B") ? Utils.PROP_ATTR_BORDER_RIGHT : Utils.PROP_ATTR_TEXT_BORDER_RIGHT, pfx);
                                                                               if (!CStringUtils.IsEmptyString(Val))   d[att] = Val;  } },
                {  "TextBorderBottom",        (c, pd, d, att, pfx) => {  string Val = CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, pd.PropType.Equals("B") ? Utils.PROP_ATTR_BORDER_BOTTOM : Utils.PROP_ATTR_TEXT_BORDER_BOTTOM, pfx);
                                                                               SetDictionaryValue(d, att, Val, null);  } },
                {  "TextFontBold",        (c, pd, d, att, pfx) => {   
                                                                                    // Bold falls back to the false constant; underline,
                                                                                    // italic and name below have no default.
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_FONT_BOLD, Utils.PROP_ATTR_FONTBOLD), Utils.FALSE_VALUE);  
                                                                               } 
                },
                {  "TextFontUn",          (c, pd, d, att, pfx) => {  
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_FONT_UNDERLINE, Utils.PROP_ATTR_FONTUNDER), null);  
                                                                               } 
                },
                {  "TextFontItalic",      (c, pd, d, att, pfx) => {  
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_FONT_ITALIC, Utils.PROP_ATTR_FONTITALIC), null);  
                                                                               } 
                },
                {  "TextFontName",        (c, pd, d, att, pfx) => {  
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXTFONT_NAME, Utils.PROP_ATTR_FONTNAME), null);  
                                                                               } 
                },
                {  "TextFontSize",        (c, pd, d, att, pfx) => {  
                                                                                    // Four size attributes are tried in order, each
                                                                                    // prefixed then bare, before the default "8".
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_FONTSIZE, Utils.PROP_ATTR_TEXTFONTSIZE, Utils.PROP_ATTR_TEXT_FONT_SIZE, Utils.PROP_ATTR_FONTSIZE), "8");
                                                                               } 
                },
                {  "TextFieldSize",      (c, pd, d, att, pfx) => {
                                                                                    // The edit size prefers the text-specific field
                                                                                    // size, while the grid size in the next entry reads
                                                                                    // only the general field size. Both fall back to the
                                                                                    // default field-size string.
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_TEXT_FIELDSIZE, Utils.PROP_ATTR_FIELDSIZE), Utils.PROP_DEFAULT_FIELDSIZE_STRING);
                                                                               } 
                },
                {  "TextGridFieldSize",      (c, pd, d, att, pfx) => {
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_FIELDSIZE), Utils.PROP_DEFAULT_FIELDSIZE_STRING);
                                                                               } 
                },
                {  "Tooltip",            (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_TOOLTIP, pfx), null);  } },
                {  "TooltipForecolor",            (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_TOOLTIP_FORECOLOR, pfx), null);  } },

                {  "Watermark",            (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_DEFAULT_TEXT, pfx), null);  } },

                {  "LeftMargin",            (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LMARGIN, pfx), null);  } },
                {  "TopMargin",            (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_TMARGIN, pfx), null);  } },
                {  "RightMargin",            (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_RMARGIN, pfx), null);  } },
                {  "BottomMargin",            (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_BMARGIN, pfx), null);  } },
                {  "LeftPadding",     (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LMARGIN_INSIDE, pfx), null);  } },
                {  "TopPadding",     (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_TMARGIN_INSIDE, pfx), null);  } },
                {  "RightPadding",     (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_RMARGIN_INSIDE, pfx), null);  } },
                {  "BottomPadding",     (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_BMARGIN_INSIDE, pfx), null);  } },
                {  "Backstyle",          (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_BACKSTYLE, pfx), null);  } },
                {  "Width",              (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_WIDTH, pfx), null);  } },
                {  "Height",             (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_HEIGHT, pfx), null);  } },
                {  "Locked",             (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LOCKED, Utils.PROP_ATTR_LOCKING), null);  } },
                {  "FixedText",          (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_FIXEDTEXT, pfx), null);  } },
                {  "Size",               (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_SIZE, pfx), null);  } },
                {  "LabelLeft",          (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LABEL_LEFT, pfx), null);  } },
                {  "LabelTop",           (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_LABEL_TOP, pfx), null);  } },
                {  "Icon",               (c, pd, d, att, pfx) => {  
                                                                                    // Icon tries four image attributes in the order
                                                                                    // given and keeps the first non-empty one.
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, 
                                                                                        Utils.PROP_ATTR_IMG, Utils.PROP_ATTR_ICON, Utils.PROP_ATTR_IMAGENBK, Utils.PROP_ATTR_BKIMAGEN) ,null) ;  } 
                },
                {  "IconSelected",       (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_IMG_SEL, Utils.PROP_ATTR_IMGSEL), null);  } },
                {  "ContentsName",        (c, pd, d, att, pfx) => {  
                                                                                    // Content readers act only for type "Z"
                                                                                    // (case-insensitive); other types get none of these
                                                                                    // keys.
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_CONTENTNAME, pfx), null);  
                                                                                } 
                },
                {  "ContentBox",    (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.PROP_ATTR_LABELBOX, Utils.PROP_ATTR_BORDER), null);  
                                                                                } 
                },
                {  "ContentForeColor",   (c, pd, d, att, pfx) => {  
                                                                                    // The content colors have literal defaults,
                                                                                    // "#FF000000" for fore and "#00000000" for
                                                                                    // background, so type "Z" always has both.
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_FORECOLOR, pfx), "#FF000000");  
                                                                                } 
                },
                {  "ContentBgColor",     (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_BGCOLOR, pfx), "#00000000");  
                                                                                } 
                },
                {  "ContentShowToolbar",     (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.COLL_SHOW_TOOLBAR, pfx), null); 
                                                                                } 
                },
                {  "ContentAllowView",     (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_CONTENT_ALLOW_VIEW, pfx), null);  
                                                                                } 
                },
                {  "ContentEditMask",     (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.COLL_MASK, pfx), null);  
                                                                                } 
                },
                {  "ContentViewMode",   (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_VIEWMODE, pfx), null);  
                                                                                } 
                },
                {  "CalendarViewMode",   (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_CALENDAR_VIEWMODE, pfx), null);  
                                                                                } 
                },
                {  "ContentCellForeColor",   (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_CELL_FORECOLOR, pfx), null);  
                                                                                } 
                },
                {  "ContentCellSelectedForeColor",   (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.COLL_CELL_SELECTED_FORECOLOR, pfx), null);  
                                                                                } 
                },
                {  "ContentCellBorderColor",   (c, pd, d, att, pfx) => {  
                                                                                    // The cell border color falls back through the cell
                                                                                    // fore color and then the general fore color. The
                                                                                    // selected border in the next entry first tries its
                                                                                    // own name, then the plain cell border.
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.COLL_CELL_BORDER_COLOR, Utils.PROP_ATTR_CELL_FORECOLOR, Utils.PROP_ATTR_FORECOLOR), null);  
                                                                                } 
                },
                {  "ContentCellBorderColorSelected",   (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.COLL_CELL_SELECTED_BORDER_COLOR, Utils.COLL_CELL_BORDER_COLOR, Utils.PROP_ATTR_CELL_FORECOLOR, Utils.PROP_ATTR_FORECOLOR), null);  
                                                                                } 
                },
                {  "ContentAutoslideDelay",   (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.SLIDEVIEW_AUTOSLIDE_DELAY), null);  
                                                                                } 
                },
                {  "ContentSlideCircular",      (c, pd, d, att, pfx) => {  
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertiesWithPrefix(c, pd.PropName, pfx, Utils.SLIDEVIEW_SLIDE_CIRCULAR), null);
                                                                                } 
                },
                {  "ContentCellBgColor", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.COLL_CELL_BGCOLOR, pfx), null);
                                                                               }
                },
                {  "ContentCellBgColorSelected", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.COLL_CELL_SELECTED_BGCOLOR, pfx), null);
                                                                               }
                },
                {  "EditInRow", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_EDIT_INROW, pfx), null);
                                                                               }
                },
                {  "WeekdaysFontSize", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_WEEKDAYS_FONTSIZE, pfx), null);
                                                                               }
                },
                {  "WeekdaysForeColor", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_WEEKDAYS_FORECOLOR, pfx), null);
                                                                               }
                },
                {  "WeekdaysBgColor", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_WEEKDAYS_BGCOLOR, pfx), null);
                                                                               }
                },
                {  "WeekdayLongName", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_WEEKDAYS_LONGNAME, pfx), null);
                                                                               }
                },
                {  "WeekdayAlign", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_WEEKDAYS_ALIGN, pfx), null);
                                                                               }
                },
                {  "ContentClassId", (c, pd, d, att, pfx) => {
                                                                                    if (pd.PropType.Equals("Z", StringComparison.OrdinalIgnoreCase))
                                                                                        SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_CLASSID, pfx), null);
                                                                               }
                },
                {  "SpellChecking",     (c, pd, d, att, pfx) => {  
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_SPELL_CHECK, pfx), null);  
                                                                               } 
                },
                {  "EventOnClick",     (c, pd, d, att, pfx) => {  
                                                                                    // Event readers act only in the edit pass. They read
                                                                                    // the bare attribute with no prefix and register the
                                                                                    // result as an event under a fixed name equal to the
                                                                                    // key, storing nothing in the map. A declaration
                                                                                    // containing "##" arrives here already replaced by a
                                                                                    // property marker.
                                                                                    if (CStringUtils.IsEmptyString(pfx))
                                                                                        pd.AddEventDeclaration("EventOnClick", CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, "onclick", null));  
                                                                               } 
                },
                {  "EventOnTextChanged",     (c, pd, d, att, pfx) => {  
                                                                                    if (CStringUtils.IsEmptyString(pfx))
                                                                                        pd.AddEventDeclaration("EventOnTextChanged", CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, "ontextchanged", null));  
                                                                               } 
                },
                {  "EventOnFocusChanged",     (c, pd, d, att, pfx) => {  
                                                                                    if (CStringUtils.IsEmptyString(pfx))
                                                                                        pd.AddEventDeclaration("EventOnFocusChanged", CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, "onfocuschanged", null));  
                                                                               } 
                },
                {  "EditTextMask",          (c, pd, d, att, pfx) => {  
                                                                                    // The mask is read only in the edit pass, and only
                                                                                    // for types starting with "T" (case-insensitive).
                                                                                    if (CStringUtils.IsEmptyString(pfx) && pd.PropType.StartsWith("T", StringComparison.OrdinalIgnoreCase))
                                                                                    SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, Utils.PROP_ATTR_MASK, pfx), null);  
                                                                               } 
                },
                {  "CornerRadius",      (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, "border-corner-radius", pfx), null);  } },
                {  "TextCornerRadius", (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, "text-border-corner-radius", pfx), null);  } },
                {  "ClickSound",        (c, pd, d, att, pfx) => {  SetDictionaryValue(d, att, CDalvidexPropData.GetCollPropertyWithPrefix(c, pd.PropName, "sound", pfx), null);  } },
            };
            #endregion
        }
    }
}
