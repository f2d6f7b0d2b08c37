/*
 * Runs the method linked to a field of the current edit page, then refreshes the controls tied to
 * that field, with a wait indicator shown around the work. The linked method runs on a thread-pool
 * task. The field's onchange value either names more controls to refresh or is itself run as a
 * method. Those names are merged with the nodes linked to the same field, and the wait indicator
 * is hidden only after running nodes and scripts reach zero. A second method runs macro processing
 * for a page on the UI dispatcher after a 300 ms delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.Media;
using Windows.Graphics.Display;
using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Core;
using Dalvidex.Ui.Common.Controls;

namespace Dalvidex.Ui.Common
{
    public abstract partial class CDalvidexWrtAppBase : IDalvidexLocationSource, IDalvidexAppController, IDalvidexFileUtils, ParserLib.Interfaces.IDalvidexObjectFactory, IScriptCompletionObserver, IDisposable
    {
        #region asynchronous methods
        /// <summary>
        /// asynchronously runs the method linked to a field of the current edit page and refreshes the controls that depend on it
        /// </summary>
        public async void CallLink(CDalvidexLinkResolverItem LinkResolver)
        {
            // The pop happens before the edit-page check below, so when ClosePage is set, the
            // check and the refresh apply to whichever page is current after the pop.
            if (LinkResolver.ClosePage) PopScreen();

            await ShowWaitUi();

            if (CurrentPage is IDalvidexEditViewPage)
            {
                IDalvidexEditViewPage evp = CurrentPage as IDalvidexEditViewPage;
                CDalvidexDataObject edit = evp.EditObject;

                int nCode = 0;
                string strCode = string.Empty;

                // Running the linked method on the thread pool leaves the dispatcher free while
                // the wait UI is shown; execution continues only after that method returns.
                await Task.Run(() =>
                {
                    ExecuteMethodForObject(null, LinkResolver.LinkedTo, evp.EditObject, CStringUtils.SafeToString(evp.EditObject["methodname"]));
                });

                ProcessExecutionResults(null, nCode, strCode);

                List<string> GridsToRefresh = new List<string>();
                // Collects the name of each node whose linked-to attribute equals the linked
                // field.
                foreach (XmlNode node in evp.EditObject.GetNodeList(Utils.PROP_NAME, Utils.PROP_ATTR_LINKEDTO, LinkResolver.LinkedTo, new XmlNodeList()))
                    GridsToRefresh.Add(node.getAttrValue(Utils.PROP_ATTR_NAME));

                string strRefreshControls = evp.EditObject.FieldPropertyValue(LinkResolver.LinkedTo, Utils.PROP_ATTR_ONCHANGE);
                List<string> events = null;

                if (!CStringUtils.IsEmptyString(strRefreshControls))
                {
                    if (strRefreshControls.StartsWith(Utils.PROP_ATTR_REFRESH, StringComparison.OrdinalIgnoreCase))
                    {
                        int nIdx = -1;

                        if (-1 != (nIdx = strRefreshControls.IndexOf("(", StringComparison.Ordinal)))
                        {
                            // Keeps the text between '(' and the final character, which is taken
                            // to be ')'. For a 20-character value with '(' at index 7,
                            // Substring(8, 11) yields the inner 11 characters. Names are split on
                            // commas, and the individual names are not trimmed.
                            string strGetArgs = strRefreshControls.Substring(nIdx + 1, strRefreshControls.Length - nIdx - 2).Trim();
                            events = strGetArgs.Split(',').ToList();
                        }
                    }
                    else
                        ExecuteMethodForObject(null, LinkResolver.LinkedTo, evp.EditObject, strRefreshControls);
                }

                // Names from onchange come first; a grid name already in that list is not added
                // again.
                if (null != events)
                {
                    foreach (string x in GridsToRefresh)
                        if (!events.Contains(x)) events.Add(x);
                }
                else
                    events = GridsToRefresh;

                (evp as CDalvidexEditPage).RefreshControlsAsync(events);

                // Wait for all the nodes to finish running and all the JS to finish executing.
                while (NodesRunning > 0 || m_app.ScriptsRunning > 0)
                    CDalvidexThreadingUtils.SpinAndWait(1);

                // Reached only after the loop above finds no running nodes and no running scripts.
                await HideWaitUi();
            }
        }

        /// <summary>
        /// asynchronously refreshes an XAML Page after a short delay
        /// </summary>
        public async void DelayRefreshPageAsync(Page SenderPage, string FailMessage)
        {
            // This is the first await, so the caller regains control at once and cannot observe
            // when the refresh ends.
            await Task.Delay(300);
            bool bDidRefresh = false;
            await Task.Run(async () =>
            {
                // ProcessMacros receives a XAML Page, so it is run on the dispatcher thread at
                // normal priority; the surrounding Task.Run only waits for that callback.
                await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    bDidRefresh = ProcessMacros(FailMessage, SenderPage);
                });
            });
        }
        #endregion

    }
}
