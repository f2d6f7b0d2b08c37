/*
 * Builds an in-memory layout tree of groups, frames and fields or buttons from a data collection's
 * property definitions, keeping only entries whose visibility shares a bit with the mask. Build
 * chooses between two paths: flat collections read each property's group and frame attributes in
 * declaration order, and other collections walk the XML group nodes and their nested frames. The
 * result lives in m_rootDocument, collection-level visual settings live in m_lstLayoutVisualProps,
 * and m_bReady, m_bError and m_ready report when a build or clone has finished. Clone produces a
 * copy filtered by another mask, and the static helpers search and navigate an existing tree.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    /// View layout whose root holds one container per group; each group holds field layouts
    /// directly or inside frame containers, which may nest.
    /// </summary>
    public class CDalvidexViewLayout : CDalvidexVisualLayout
    {
        public CDalvidexViewLayout()
            : base()
        { }

        /// <summary>
        /// Returns the child at the zero-based position in OrderedKeys order. If the layout has
        /// children but none at that position, the layout itself is returned. If it has no
        /// children, null is returned. Example: with three keys, position 1 gives the second child,
        /// position 5 gives the layout.
        /// </summary>
        public static CDalvidexDataLayout GetElementPosition(CDalvidexDataLayout layout, int position)
        {
            bool isGroup = false;
            for (int i = 0; i < layout.OrderedKeys.Count; i++)
            {
                CDalvidexDataLayout layoutAux = layout[layout.OrderedKeys[i]];
                if (i == position)
                    return layoutAux;

                // Set on every pass that does not match, so it only records that at least one
                // child exists.
                isGroup = true;
            }

            return (isGroup) ? layout : null;
        }
        
        /// <summary>
        /// Decides whether a frame counts as a page by following its parent-frame chain to the
        /// outermost frame and judging only that frame. An empty name gives false.
        /// </summary>
        private bool CheckIfPageProp(CDalvidexDataCollection coll, string sFrame)
        {
            if (CStringUtils.IsEmptyString(sFrame))
                return false;

            // A non-empty parent frame id hands the decision to the parent, so inner frames
            // inherit the outermost frame's result.
            string sParent = coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, Utils.PROP_ATTR_FRAME);
            if (!CStringUtils.IsEmptyString(sParent))
                return CheckIfPageProp(coll, sParent);

            // Either flag turns the frame into a page, whatever its size or floating setting; both
            // default to false when absent or unparsable.
            if (CStringUtils.ParseBoolValue(coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, "paging-enable"), false) ||
                CStringUtils.ParseBoolValue(coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, "scroll-to-top"), false))
                return true;

            // A floating frame is never a page unless one of the two flags above is set.
            bool bFloating = CStringUtils.ParseBoolValue(coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, "floating"), false);
            if (bFloating)
                return false;

            string sWidth = coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, "width");
            string sHeight = coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, "height");

            // Without those settings, the frame must be sized "100%" in both directions, compared
            // case-insensitively. A missing width or height gives false.
            return "100%".Equals(sWidth, StringComparison.OrdinalIgnoreCase) && "100%".Equals(sHeight, StringComparison.OrdinalIgnoreCase);
        }
        #region Overriden methods

        /// <summary>
        /// Builds a new view layout holding only the top-level entries whose Visibility shares a
        /// bit with Mask, each cloned with that mask. It then marks the copy ready through
        /// CloneComplete.
        /// </summary>
        public override CDalvidexVisualLayout Clone(int Mask)
        {
            CDalvidexViewLayout layout = new CDalvidexViewLayout();

            // The subject field names are copied entry by entry. The visual-property dictionary
            // below is assigned by reference, so the clone and this instance share one dictionary.
            layout.ColorViewField = m_strColorViewField;
            layout.DateFromField = this.DateFromField;
            layout.DateToField = this.DateToField;
            foreach (string field in m_lstSubjectFields)
                layout.SubjectFieldNames.Add(field);
            layout.CopyVisualProperties(m_lstLayoutVisualProps);

            foreach (KeyValuePair<string, CDalvidexDataLayout> pair in m_rootDocument)
            {
                CDalvidexDataLayout obj = pair.Value;
                if ((obj.Visibility & Mask) == 0)
                    continue;
                else
                {
                    CDalvidexDataLayout layoutAux = obj.Clone(Mask);
                    // A cloned group is kept only if the mask left it with at least one normal
                    // child or one floating child.
                    if (layoutAux.Count > 0 || layoutAux.FloatLayouts.Count > 0)
                        layout.RootLayout.Add(pair.Key, layoutAux);
                }
            }
            // Needed because a clone is never built: this is what sets the copy's ready flags and
            // signals m_ready.
            layout.CloneComplete();

            return layout;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void CopyVisualProperties(Dictionary<string, string> Source)
        {
            // Plain reference assignment, so later writes through either layout are seen by both.
            m_lstLayoutVisualProps = Source;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void Rebuild()
        {
            m_bReady = m_bError = false;
            m_ready.Reset();

            // A fresh root and dictionary are needed because Build and ReadVisualAttributes only
            // add entries and never clear old ones.
            m_rootDocument = new CDalvidexDataLayout(null, true, false, false);
            m_lstLayoutVisualProps = new Dictionary<string, string>();
            Build(m_coll, m_nMask);
        }
        /// <summary>
        /// Builds the layout tree from coll and keeps only properties whose visibility ANDed with
        /// mask is non-zero. Any exception is logged, and it still marks the layout ready, with
        /// m_bError set.
        /// </summary>
        public override void Build(CDalvidexDataCollection coll, int mask)
        {
            try
            {
                int nPos = 0;
                int nLvl = 0;

                LoggerManager.DebugLog(GetType(), string.Format("{0} ViewLayout::Build() started.", coll.Name));
                
                // Stored before anything else so that ReadVisualAttributes and a later Rebuild use
                // this collection and mask.
                m_coll = coll;
                m_nMask = mask;

                ReadVisualAttributes();

                if (!m_coll.IsFlat)
                {
                    // The tree path sets the ready flags and m_ready itself in its finally block,
                    // which is why this returns early.
                    BuildFromTreeStructure(coll, mask);
                    return;
                }

                string value;
                string fixedGroup = coll.CollPropertyValue(Utils.COLL_FIXED_GROUP);
                // Both counters start at 1 before the first field. nPos counts rows and nLvl
                // counts side-by-side placements, and nLvl is never reset between rows.
                nPos++; nLvl++;
                CDalvidexDataLayout layout = null;
                string sPrevGroup = null;
                string sPrevFrame = null;
                for (int i = 0; i < coll.PropertyCount; i++)
                {
                    string sFieldName = coll.PropertyName(i);
                    int visibility = 0;

                    // The masked visibility is kept and stored on the field's data later; a zero
                    // result drops the field entirely.
                    if ((visibility = Convert.ToInt32(coll.PropVisibility(sFieldName)) & mask) == 0)
                        continue;

                    string sGroup = coll.FieldPropertyValue(sFieldName, Utils.PROP_ATTR_GROUP);
                    // Parsed before the empty check. A group name that is not a number still
                    // yields group number 1.
                    int iGroup = CNumberUtils.SafeToInt(sGroup, 1);
                    // Fields without a group name are skipped, so they never appear in the flat
                    // layout.
                    if (CStringUtils.IsEmptyString(sGroup))
                        continue;

                    CDalvidexDataLayout tmpLayout;
                    // The first field seen in a group creates that group's container. Later fields
                    // reuse it, so groups appear in the order of their first field.
                    if (!m_rootDocument.TryGetValue(sGroup, out tmpLayout))
                    {
                        CDalvidexPropData pData;
                        bool bFixedGroup = false;
                        string drawerOri = null;

                        // A collection-level fixed group takes priority: only the matching group,
                        // compared case-insensitively, is fixed. The per-group fixed flag and
                        // drawer orientation are then not read.
                        if (!CStringUtils.IsEmptyString(fixedGroup))
                        {
                            if (fixedGroup.Equals(sGroup, StringComparison.OrdinalIgnoreCase))
                                bFixedGroup = true;
                        }
                        else
                        {
                            if (CStringUtils.ParseBoolValue(coll.GroupPropertyValue(sGroup, Utils.GROUP_ATTR_FIXED), false))
                                bFixedGroup = true;

                            drawerOri = coll.GroupPropertyValue(sGroup, Utils.GROUP_ATTR_DRAWERORIENTATION);
                            // An empty drawer orientation is normalised to null, so "absent" has a
                            // single representation.
                            if (drawerOri == "")
                                drawerOri = null;
                        }

                        tmpLayout = new CDalvidexDataLayout(pData = new CDalvidexPropData(sGroup, sGroup, 0, 0, bFixedGroup, drawerOri), true, false, false, true);
                        pData.OwnerLayout = this;
                        pData.ReadVisualAttributes(coll);
                        // -1 sets every bit, so a group container passes any non-zero mask test.
                        pData.Visibility = (int)-1;
                        
                        m_rootDocument.AddLayout(sGroup, tmpLayout);
                        // The assignment's value is the test, so orientation is only read for
                        // fixed groups.
                        if ((tmpLayout.IsFixedGroup = bFixedGroup))
                            tmpLayout.FixedOrientation = GetFixedOrientation(coll, sGroup);
                        if (!string.IsNullOrEmpty((tmpLayout.DrawerOrientation = drawerOri)))
                        {
                        }
                        
                        // The formula text is registered with the collection and then looked up by
                        // its trimmed text. If registration fails, no formula is attached.
                        if (!CStringUtils.IsEmptyString(value = coll.GroupPropertyValue(sGroup, "disableedit")))
                            if (coll.AddFormula(value))
                                pData.DisableEdit = coll.Formulas[value.Trim()];

                        if (!CStringUtils.IsEmptyString(value = coll.GroupPropertyValue(sGroup, "disablevisible")))
                            if (coll.AddFormula(value))
                                pData.DisableVisible = coll.Formulas[value.Trim()];
                    }

                    string sFrame = coll.FieldPropertyValue(sFieldName, Utils.PROP_ATTR_FRAME);
                    bool bFrameValid = false;
                    if (!CStringUtils.IsEmptyString(sFrame))
                    {
                        // A frame named by a field but not declared in the collection is logged
                        // and cleared, so the field goes straight into its group.
                        bFrameValid = coll.NodeExists(Utils.PROP_ATTR_FRAME, sFrame);
                        if (!bFrameValid)
                        {
                            LoggerManager.DebugLog(GetType(), "Layout error. {0}.{1} does not exist.", m_coll.Name, sFrame);
                            sFrame = string.Empty;
                        }
                    }

                    // A new row starts when the field asks for a new line (the default), when the
                    // group changes, or when the field names a different frame (frames compared
                    // case-insensitively). Otherwise the field joins the previous field's row.
                    if (CStringUtils.ParseBoolValue(coll.FieldPropertyValue(sFieldName, Utils.PROP_ATTR_NEWLINE), true) || !sGroup.Equals(sPrevGroup) ||
                        (!CStringUtils.IsEmptyString(sFrame) && !sFrame.Equals(sPrevFrame, StringComparison.OrdinalIgnoreCase)))
                        nPos++;
                    else
                    {
                        // The previous field is flagged as horizontal so it lays out side by side
                        // with this one. Example: fields A then B, with B's newline set to false
                        // and both in the same group and frame: A gets (2,1), then A becomes
                        // horizontal and B gets (2,2).
                        if (layout != null)
                            layout.HorizontalLayout = true;
                        nLvl++;
                    }

                    CDalvidexPropData pData2;
                    layout = new CDalvidexDataLayout(pData2 = new CDalvidexPropData(sFieldName, coll.PropertyTitle(sFieldName), nPos, nLvl, iGroup, 0), false, false, false);
                    pData2.Visibility = visibility;

                    // Sorting is only set up for fields visible in lists. It is read only when
                    // auto-sort is true or missing, and "sort" defaults to true.
                    if ((visibility & Utils.MASK_LIST_VISIBLE) != 0)
                    {
                        if (CStringUtils.ParseBoolValue(coll.FieldPropertyValue(sFieldName, "auto-sort"), true))
                            pData2.Sortable = CStringUtils.ParseBoolValue(coll.FieldPropertyValue(sFieldName, "sort"), true);
                    }
                      
                    value = coll.FieldPropertyValue(sFieldName, Utils.PROP_ATTR_DISABLEEDIT);
                    if (!CStringUtils.IsEmptyString(value))
                        if (coll.AddFormula(value))
                            pData2.DisableEdit = coll.Formulas[value.Trim()];

                    if (!CStringUtils.IsEmptyString(value = coll.FieldPropertyValue(sFieldName, Utils.PROP_ATTR_DISABLEVISIBLE)))
                        if (coll.AddFormula(value))
                            pData2.DisableVisible = coll.Formulas[value.Trim()];

                    // Remembered so the next field can tell whether it continues this field's
                    // group and frame.
                    sPrevGroup = sGroup;
                    sPrevFrame = sFrame;

                    layout.PropData.OwnerLayout = this;
                    layout.PropData.ReadVisualAttributes(coll);

                    // Fields without a frame go directly into the group, while fields in a valid
                    // frame go through AddPropToFrame, which creates missing frames.
                    if (CStringUtils.IsEmptyString(sFrame))
                        tmpLayout.AddLayout(sFieldName, layout);
                    else
                    {
                        if (bFrameValid)
                            AddPropToFrame(tmpLayout, coll, sFrame, layout);
                        else
                            tmpLayout.AddLayout(sFieldName, layout);
                    }
                }

                // Reached only when the loop completes. The flags are set before m_ready is
                // signalled, so they are already current when the signal is seen.
                m_bReady = true;
                m_bError = false;
                m_ready.Set();
                LoggerManager.DebugLog(GetType(), "viewLayout::Build() completed.");
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "Error: {0}", ex.Message);

                // Marked ready even on failure, so m_ready is still signalled and m_bError tells
                // the outcome.
                m_bReady = true;
                m_bError = true;
                m_ready.Set();
            }
        }

        /// <summary>
        /// Maps the group's orientation text, compared case-insensitively, to left, bottom or
        /// right. Empty or any other value gives Top.
        /// </summary>
        private FixedGroupOrientation GetFixedOrientation(CDalvidexDataCollection coll, string sGroup)
        {
            string value = coll.GroupPropertyValue(sGroup, Utils.GROUP_ATTR_ORIENTATION);
            FixedGroupOrientation result = FixedGroupOrientation.Top;

            if (!CStringUtils.IsEmptyString(value))
            {
                if (value.Equals(Utils.ALIGN_LEFT, StringComparison.InvariantCultureIgnoreCase))
                    result = FixedGroupOrientation.Left;
                else if (value.Equals(Utils.ALIGN_BOTTOM, StringComparison.InvariantCultureIgnoreCase))
                    result = FixedGroupOrientation.Bottom;
                else if (value.Equals(Utils.ALIGN_RIGHT, StringComparison.InvariantCultureIgnoreCase))
                    result = FixedGroupOrientation.Right;
            }

            return result;
        }
        /// <summary>
        /// Builds one container per XML "group" node, using the node's id attribute as the group
        /// name. ProcessContainer fills each container recursively, and only containers that end up
        /// with children are added to the root.
        /// </summary>
        private void BuildFromTreeStructure(CDalvidexDataCollection Collection, int VisibilityMask)
        {
            try
            {
                string fixedGroup = Collection.CollPropertyValue(Utils.COLL_FIXED_GROUP);
                XmlNodeList lstGroups = Collection.GetNodeList("group", new XmlNodeList());
                foreach (XmlNode groupNode in lstGroups)
                {
                    CDalvidexPropData pData;
                    string drawerOri = null;

                    bool bFixedGroup = false;
                    string sGroup = CXmlUtils.GetNodeAttr(groupNode, "id");
                    // Same fixed-group rule as the flat path: a collection-level fixed group
                    // overrides the per-group fixed flag, and in that case the drawer orientation
                    // is not read.
                    if (!CStringUtils.IsEmptyString(fixedGroup))
                    {
                        if (fixedGroup.Equals(sGroup, StringComparison.OrdinalIgnoreCase))
                            bFixedGroup = true;
                    }
                    else
                    {
                        if (CStringUtils.ParseBoolValue(Collection.GroupPropertyValue(sGroup, Utils.GROUP_ATTR_FIXED), false))
                            bFixedGroup = true;

                        drawerOri = Collection.GroupPropertyValue(sGroup, Utils.GROUP_ATTR_DRAWERORIENTATION);
                        if (drawerOri == "")
                            drawerOri = null;
                    }

                    CDalvidexDataLayout layoutTemp = new CDalvidexDataLayout(pData = new CDalvidexPropData(sGroup, sGroup, 0, 0, bFixedGroup, drawerOri), true, false, false, true);
                    pData.OwnerLayout = this;
                    pData.ReadVisualAttributes(Collection);
                    pData.Visibility = (int)-1;

                    if ((layoutTemp.IsFixedGroup = bFixedGroup))
                        layoutTemp.FixedOrientation = GetFixedOrientation(Collection, sGroup);
                    if (!string.IsNullOrEmpty((layoutTemp.DrawerOrientation = drawerOri)))
                    {
                    }

                    string value;
                    if (!CStringUtils.IsEmptyString(value = Collection.GroupPropertyValue(sGroup, "disableedit")))
                    {
                        // Here the text is trimmed before registering, so the registered key and
                        // the lookup key are the same string.
                        value = value.Trim();
                        if (Collection.AddFormula(value))
                            pData.DisableEdit = Collection.Formulas[value];
                    }
                    if (!CStringUtils.IsEmptyString(value = Collection.GroupPropertyValue(sGroup, "disablevisible")))
                    {
                        value = value.Trim();
                        if (Collection.AddFormula(value))
                            pData.DisableVisible = Collection.Formulas[value];
                    }

                    ProcessContainer(layoutTemp, groupNode, Collection, VisibilityMask);
                    // Groups whose children were all removed by the visibility mask are left out
                    // of the root.
                    if (layoutTemp.Count > 0)
                        m_rootDocument.AddLayout(sGroup, layoutTemp);
                }

                // The finally block below sets m_bReady and signals m_ready on both success and
                // failure.
                m_bError = false;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexViewLayout::BuildFromTreeStructure failed: {0}", ex.Message);

                m_bError = true;
                m_ready.Set();
            }
            finally
            {
                m_bReady = true;
                m_ready.Set();
            }
        }
        /// <summary>
        /// Walks the child nodes of ContainerNode in document order. Frame nodes become nested
        /// containers, filled by recursion; prop and button nodes become field layouts; nodes with
        /// any other name are ignored.
        /// </summary>
        private void ProcessContainer(CDalvidexDataLayout ContainerLayout, XmlNode ContainerNode, CDalvidexDataCollection Collection, int VisibilityMask)
        {
            CDalvidexDataLayout previousLayout = null;
            int group = 0;
            // Children inherit a group number. For a group container it is the group name parsed
            // as a number, for a frame it is the frame's own group, and a container with no
            // PropData gives 0.
            if (ContainerLayout.PropData != null)
            {
                if (ContainerLayout.IsGroup)
                    group = CNumberUtils.SafeToInt(ContainerLayout.PropData.PropName);
                else
                    group = ContainerLayout.PropData.Group;
            }

            XmlNodeList lstChilds = ContainerNode.getChildNodes();
            // prevAltLayout is the last frame or field created at this level, while previousLayout
            // below tracks only fields. A frame's newline flag affects the former, a field's the
            // latter.
            CDalvidexDataLayout prevAltLayout = null;
            foreach (XmlNode childNode in lstChilds)
            {
                string nodeName = childNode.Name;
                string nodeCaption = CXmlUtils.GetNodeAttr(childNode, Utils.PROP_ATTR_NAME);
                if (nodeName.Equals(Utils.PROP_ATTR_FRAME, StringComparison.OrdinalIgnoreCase))
                {
                    // newline defaults to true, and floating and scroll default to false, when the
                    // frame node lacks them or they do not parse.
                    bool bNewLine = CStringUtils.ParseBoolValue(Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, nodeCaption, Utils.PROP_ATTR_NEWLINE), true);
                    bool bFloating = CStringUtils.ParseBoolValue(Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, nodeCaption, Utils.PROP_ATTR_FLOATING), false);
                    bool bScroll = CStringUtils.ParseBoolValue(Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, nodeCaption, Utils.PROP_ATTR_SCROLL), false);

                    CDalvidexPropData pData = new CDalvidexPropData(nodeCaption, nodeCaption, 0, 0, group, 0);
                    pData.Visibility = (int)-1;
                    pData.OwnerLayout = this;
                    pData.IsContainer = true;
                    pData.ReadVisualAttributes(Collection);

                    string value;
                    if (!CStringUtils.IsEmptyString(value = Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, nodeCaption, "disableedit")))
                    {
                        value = value.Trim();
                        if (Collection.AddFormula(value))
                            pData.DisableEdit = Collection.Formulas[value];
                    }
                    if (!CStringUtils.IsEmptyString(value = Collection.NodePropertyValue(Utils.PROP_ATTR_FRAME, nodeCaption, "disablevisible")))
                    {
                        value = value.Trim();
                        if (Collection.AddFormula(value))
                            pData.DisableVisible = Collection.Formulas[value];
                    }

                    CDalvidexDataLayout layoutTemp = new CDalvidexDataLayout(pData, true, bFloating, bScroll);
                    // A frame with newline false flags the previous sibling, frame or field, as
                    // horizontal, on both its data and its layout.
                    if (!bNewLine)
                        SetHorizontalLayout(prevAltLayout);
                    
                    ProcessContainer(layoutTemp, childNode, Collection, VisibilityMask);
                    
                    // Empty frames are not added, but they still become prevAltLayout for the next
                    // sibling.
                    if (layoutTemp.Count > 0)
                        ContainerLayout.AddLayout(nodeCaption, layoutTemp);

                    prevAltLayout = layoutTemp;
                }
                else if (nodeName.Equals(Utils.COLL_PROP, StringComparison.OrdinalIgnoreCase) ||
                    nodeName.Equals(Utils.COLL_BUTTON, StringComparison.OrdinalIgnoreCase))
                {
                    int visibility = 0;

                    // Fields and buttons whose visibility does not share a bit with the mask are
                    // skipped, and they do not update either "previous" reference.
                    if ((visibility = Convert.ToInt32(Collection.PropVisibility(nodeCaption)) & VisibilityMask) == 0)
                    {
                        continue;
                    }

                    // newline false puts this field beside the previous field at this level. A
                    // frame in between does not change previousLayout.
                    if (!CStringUtils.ParseBoolValue(Collection.FieldPropertyValue(nodeCaption, Utils.PROP_ATTR_NEWLINE), true))
                    {
                        if (previousLayout != null)
                            previousLayout.HorizontalLayout = true;
                    }

                    CDalvidexPropData pData;
                    previousLayout = new CDalvidexDataLayout(pData = new CDalvidexPropData(nodeCaption, Collection.PropertyTitle(nodeCaption), 0, 0, group, 0), false, false, false);
                    pData.Visibility = visibility;
                    pData.OwnerLayout = this;
                    pData.ReadVisualAttributes(Collection);

                    if ((visibility & Utils.MASK_LIST_VISIBLE) != 0)
                    {
                        if (CStringUtils.ParseBoolValue(Collection.FieldPropertyValue(nodeCaption, "auto-sort"), true))
                            pData.Sortable = CStringUtils.ParseBoolValue(Collection.FieldPropertyValue(nodeCaption, "sort"), true);
                    }
                    string value = Collection.FieldPropertyValue(nodeCaption, "disableedit");
                    if (!CStringUtils.IsEmptyString(value))
                        if (Collection.AddFormula(value))
                            pData.DisableEdit = Collection.Formulas[value.Trim()];

                    if (!CStringUtils.IsEmptyString(value = Collection.FieldPropertyValue(nodeCaption, "disablevisible")))
                        if (Collection.AddFormula(value))
                            pData.DisableVisible = Collection.Formulas[value.Trim()];

                    // Keyed by the field's name, so a second entry with the same name depends on
                    // how the container handles duplicate keys.
                    ContainerLayout.AddLayout(pData.PropName, previousLayout);
                    prevAltLayout = previousLayout;
                }
            }
        }

        /// <summary>
        /// Copies five collection-level display settings, when present and non-empty, into
        /// m_lstLayoutVisualProps under fixed key names that GetVisualAttribute reads back. Missing
        /// values leave any existing entry untouched.
        /// </summary>
        protected void ReadVisualAttributes()
        {
            //::Read Visual Properties
            string value;
            if (!CStringUtils.IsEmptyString(value = m_coll.CollPropertyValue(Utils.COLL_SHOW_TOOLBAR)))
                m_lstLayoutVisualProps["CollAttrShowToolbar"] = value;
            if (!CStringUtils.IsEmptyString(value = m_coll.CollPropertyValue(Utils.COLL_EDITMASK)))
                m_lstLayoutVisualProps["CollAttrEditMask"] = value;
            if (!CStringUtils.IsEmptyString(value = m_coll.CollPropertyValue(Utils.PROP_ATTR_CELL_FORECOLOR)))
                m_lstLayoutVisualProps["CollCellForeColor"] = value;
            if (!CStringUtils.IsEmptyString(value = m_coll.CollPropertyValue(Utils.COLL_CELL_BGCOLOR)))
                m_lstLayoutVisualProps["CollCellBgColor"] = value;
            if (!CStringUtils.IsEmptyString(value = m_coll.CollPropertyValue(Utils.COLL_CELL_SELECTED_BGCOLOR)))
                m_lstLayoutVisualProps["CollCellBgColorSelected"] = value;
        }

        /// <summary>
        /// Looks up one collection-level display setting by its stored key, such as
        /// "CollCellBgColor". It returns an empty string when the setting was not present.
        /// </summary>
        public string GetVisualAttribute(int VisibilityMask, string AttrName)
        {
            string sValue;
            if (!m_lstLayoutVisualProps.TryGetValue(AttrName, out sValue))
                sValue = string.Empty;

            return sValue;
        }

        /*** Helper methods ***/
        public CDalvidexPropData GetPropDataFromFrame(Dictionary<string, CDalvidexDataLayout> parent, string sFrameName)
        {
            // Searches the tree depth-first for a child keyed by sFrameName and returns its
            // PropData. Each layout is itself a name-to-layout dictionary, so it can be passed
            // back in for deeper levels.
            if (parent == null)
                return null;

            try
            {
                //Check at first level
                CDalvidexDataLayout child;
                // Direct children are checked first, so a match near the top wins over a deeper
                // one with the same name.
                if (parent.TryGetValue(sFrameName, out child))
                    return child.PropData;

                //...then enumerate deeper
                Dictionary<string, CDalvidexDataLayout>.ValueCollection.Enumerator enumerator = parent.Values.GetEnumerator();
                CDalvidexPropData result = null;
                while (enumerator.MoveNext())
                {
                    CDalvidexDataLayout layout = enumerator.Current;
                    // Each child's own children are checked before recursing into that child. The
                    // search therefore goes a level deeper before moving on to the next sibling.
                    if (layout.TryGetValue(sFrameName, out child))
                        return child.PropData;
                    else
                    {
                        result = GetPropDataFromFrame(layout, sFrameName);
                        if (result != null)
                            return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into a null result, the same as "not found".
                LoggerManager.DebugLog(GetType(), "Error: {0}", ex.Message);
            }

            return null;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetHorizontalLayout(CDalvidexDataLayout layoutParent)
        {
            if (layoutParent == null)
                return;

            // Both the data and the layout carry the flag, so either one can be read later.
            layoutParent.PropData.HorizontalLayout = true;
            layoutParent.HorizontalLayout = true;
        }
        /// <summary>
        /// Returns the sibling enumerated just before child in its parent's Values. It returns null
        /// when child has no parent, is first, or is not found by reference.
        /// </summary>
        private CDalvidexDataLayout FindPrevLayout(CDalvidexDataLayout child)
        {
            if (child.Parent == null)
                return null;

            Dictionary<string, CDalvidexDataLayout>.ValueCollection.Enumerator enumerator = child.Parent.Values.GetEnumerator();
            CDalvidexDataLayout prevLayout = null;
            while (enumerator.MoveNext())
            {
                CDalvidexDataLayout layout = enumerator.Current;
                if (ReferenceEquals(layout, child))
                    return prevLayout;
                prevLayout = layout;
            }

            return null;
        }
        /// <summary>
        /// Searches under layoutParent for a layout called name. Only containers are searched, and
        /// a container whose own name matches case-insensitively returns itself. After that come
        /// direct children, then floating children, then recursion into normal children followed by
        /// floating children. It returns null when nothing matches.
        /// </summary>
        public static CDalvidexDataLayout FindLayout(CDalvidexDataLayout layoutParent, string name)
        {
            if (!layoutParent.IsContainer)
                return null;

            if (layoutParent.PropData.PropName.Equals(name, StringComparison.OrdinalIgnoreCase))
                return layoutParent;

            CDalvidexDataLayout result;
            if (layoutParent.TryGetValue(name, out result))
                return result;

            if (layoutParent.FloatLayouts.TryGetValue(name, out result))
                return result;

            Dictionary<string, CDalvidexDataLayout>.ValueCollection.Enumerator enumerator = layoutParent.Values.GetEnumerator();
            CDalvidexDataLayout resultAux = null;
            while (enumerator.MoveNext())
            {
                resultAux = FindLayout(enumerator.Current, name);
                if (resultAux != null)
                    return resultAux;
            }

            foreach (KeyValuePair<string, CDalvidexDataLayout> pair in layoutParent.FloatLayouts)
            {
                if ((resultAux = FindLayout(pair.Value, name)) != null)
                    return resultAux;
            }

            return resultAux;
        }
        /// <summary>
        /// Climbs from item until the next parent is the top of the tree, returning the layout just
        /// below that top (item itself if it has no parent). Example: root → group → frame → field
        /// returns the group.
        /// </summary>
        public static CDalvidexDataLayout FindFirstFrameLayout(CDalvidexDataLayout item)
        {
            CDalvidexDataLayout parent = item.Parent;
            if (parent == null)
                return item;

            if (parent.Parent == null)
                return item;

            return FindFirstFrameLayout(parent);
        }
        /// <summary>
        /// Zero-based index of item among parent's Values by reference, or -1 if item is not a
        /// direct child.
        /// </summary>
        public static int GetLayoutPosition(CDalvidexDataLayout parent, CDalvidexDataLayout item)
        {
            Dictionary<string, CDalvidexDataLayout>.ValueCollection.Enumerator enumerator = parent.Values.GetEnumerator();
            int nPos = -1;
            while (enumerator.MoveNext())
            {
                nPos++;
                if (ReferenceEquals(item, enumerator.Current))
                    return nPos;
            }

            return -1;
        }
        /// <summary>
        /// Places prop inside the frame sFrame within layoutGroup, creating the frame and,
        /// recursively, its parent frames when they do not exist yet. Null arguments do nothing,
        /// and any exception is only logged, which can leave prop unplaced.
        /// </summary>
        private void AddPropToFrame(CDalvidexDataLayout layoutGroup, CDalvidexDataCollection coll, string sFrame, CDalvidexDataLayout prop)
        {
            if (coll == null || layoutGroup == null || prop == null)
                return;

            try
            {
                // The frame's own "frame" attribute names its parent frame. An undeclared parent
                // is logged and cleared, so the new frame goes into the group.
                string id = coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, Utils.PROP_ATTR_FRAME);
                if (!CStringUtils.IsEmptyString(id))
                    if (!coll.NodeExists(Utils.PROP_ATTR_FRAME, id))
                    {
                        LoggerManager.DebugLog(GetType(), string.Format("Error adding prop to frame. {0}.{1} does not exist. Adding layout to group...", coll.Name, id));
                        id = string.Empty;
                    }

                bool bFloating = CStringUtils.ParseBoolValue(coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, Utils.PROP_ATTR_FLOATING), false);
                bool bScroll = CStringUtils.ParseBoolValue(coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, Utils.PROP_ATTR_SCROLL), false);
                string propName = prop.PropData.PropName;

                bool bIsNotFlat = true;

                // For a container prop, its newline setting is read from the frame node, and for a
                // field from the field's properties. Both default to true.
                if (prop.IsContainer)
                    bIsNotFlat = CStringUtils.ParseBoolValue(coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, propName, Utils.PROP_ATTR_NEWLINE), true);
                else
                    bIsNotFlat = CStringUtils.ParseBoolValue(coll.FieldPropertyValue(propName, Utils.PROP_ATTR_NEWLINE), true);

                // An existing frame with this name is reused wherever it sits under the group,
                // including among floating children.
                CDalvidexDataLayout layoutFrame = FindLayout(layoutGroup, sFrame);
                if (layoutFrame == null)
                {
                    int nGroup = 0;
                    if (layoutGroup.PropData != null)
                    {
                        if (layoutGroup.IsGroup)
                            nGroup = CNumberUtils.SafeToInt(layoutGroup.PropData.PropName);
                        else
                            nGroup = layoutGroup.PropData.Group;
                    }

                    CDalvidexPropData pData = new CDalvidexPropData(sFrame, sFrame, 0, 0, nGroup, 0);
                    pData.OwnerLayout = this;
                    pData.IsContainer = true;
                    pData.ReadVisualAttributes(coll);
                    pData.Visibility = (int)-1;

                    string value;
                    if (!CStringUtils.IsEmptyString(value = coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, "disableedit")))
                        if (coll.AddFormula(value))
                            pData.DisableEdit = coll.Formulas[value.Trim()];

                    if (!CStringUtils.IsEmptyString(value = coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, "disablevisible")))
                        if (coll.AddFormula(value))
                            pData.DisableVisible = coll.Formulas[value.Trim()];

                    layoutFrame = new CDalvidexDataLayout(pData, true, bFloating, bScroll);

                    // A nested frame is placed in its parent frame by the same method, which
                    // creates that parent frame on the way if needed.
                    if (!CStringUtils.IsEmptyString(id))//it's in a frame
                        AddPropToFrame(layoutGroup, coll, id, layoutFrame);
                    else
                    {
                        // For the main-frame group, FindLayout matches the group itself by name,
                        // so the recursive call puts the new frame directly into the group.
                        if (layoutGroup.PropData.PropName.Equals(Utils.MAINFRAME_TAG, StringComparison.OrdinalIgnoreCase))
                            AddPropToFrame(layoutGroup, coll, Utils.MAINFRAME_TAG, layoutFrame);
                        else
                        {
                            // A top-level frame whose newline is false flags the frame added just
                            // before it as horizontal.
                            layoutGroup.AddLayout(sFrame, layoutFrame);
                            if (layoutFrame.IsContainer)
                            {
                                bIsNotFlat = CStringUtils.ParseBoolValue(coll.NodePropertyValue(Utils.PROP_ATTR_FRAME, sFrame, Utils.PROP_ATTR_NEWLINE), true);
                                if (!bIsNotFlat)
                                    SetHorizontalLayout(FindPrevLayout(layoutFrame));
                            }
                        }
                    }
                }

                // A prop name already present in the frame is left as it is, and the new layout is
                // dropped.
                if (!layoutFrame.ContainsKey(propName))
                {
                    layoutFrame.AddLayout(prop.PropData.PropName, prop);
                    if (!bIsNotFlat)
                        SetHorizontalLayout(FindPrevLayout(prop));
                }
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), ex.Message);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void CloneComplete()
        {
            // Marks a cloned layout as finished and error-free, and signals m_ready, without
            // building anything.
            m_bReady = true;
            m_bError = false;
            m_ready.Set();
        }
        #endregion
    }
}
