/*
 * Pulls a comma-separated field list out of the parentheses in an action's argument string, then
 * on execution passes that list to the UI app's control refresh; without parentheses the list
 * stays null.
 */
using Dalvidex.Runtime.Core;

using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace Dalvidex.Ui.Common
{
    public class CDalvidexRefreshAction : CDalvidexUiAction
    {
        public CDalvidexRefreshAction(CDalvidexDataObject? Host, string Arguments, CDalvidexWrtAppBase? UiApp)
        {
            m_host = Host;
            m_uiapp = UiApp;

            int iOpen = Arguments.IndexOf("(", StringComparison.Ordinal);

            if (-1 == iOpen)
                return;

            int iClose = Arguments.LastIndexOf(")", StringComparison.Ordinal);

            if (-1 == iClose)
                return;

            // Takes the text between the first "(" and the last ")", so "Refresh(a,b)" gives iOpen
            // 7 and iClose 11, and Substring(8, 3) yields "a,b", which splits into "a" and "b";
            // names are not trimmed, so "a, b" keeps the leading space on " b".
            string sFieldList = Arguments.Substring(iOpen + 1, iClose - iOpen - 1);

            m_lstFieldList = sFieldList.Split(',').ToList<string>();

            if (0 == m_lstFieldList.Count)
                m_lstFieldList = null;
        }

        public override void Execute()
        {
            m_uiapp!.RefreshControls(m_lstFieldList);
        }

        protected CDalvidexDataObject? m_host;
        protected List<string>? m_lstFieldList;
        protected CDalvidexWrtAppBase? m_uiapp;
    }
}
