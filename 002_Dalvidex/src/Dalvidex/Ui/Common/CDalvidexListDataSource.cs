/*
 * Keeps an observable list that a XAML view binds to and fills a page at a time from an
 * IDalvidexDataHolderCollection source. The view calls HasMoreItems, which reloads cached sources
 * under m_lockBase and compares the source count with Count; LoadMoreItemsAsync then copies source
 * items from index Count onward, marks their selection state and adds each one on the UI
 * dispatcher. m_bWorking is set while a load or Refresh runs, and Refresh waits for it before
 * clearing both lists and raising Reset. Selection is held as a string that is either an item key
 * or a decimal index into the source. After Dispose, HasMoreItems returns false, loads return zero
 * items and Refresh returns at once.
 */
using System;
using System.Runtime;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Core;

using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.System.Threading;

namespace Dalvidex.Ui.Common
{
	/// <summary>
	/// http://winrtxamltoolkit.codeplex.com/wikipage?title=IncrementalLoadingCollection
	/// https://docs.microsoft.com/en-us/archive/msdn-magazine/2013/december/async-await-best-practices-in-asynchronous-programming
	/// </summary>
	public class CDalvidexListDataSource :
		ObservableCollection<IDalvidexDataHolder>,
		ISupportIncrementalLoading,
		IDisposable
	{
		private SynchronizationContext m_sc = SynchronizationContext.Current;
        #region Members
        protected IDalvidexDataHolderCollection m_source;
        /// <summary>
        /// Serialises LoadAll with m_nLastCount updates, and guards reading the start count
        /// together with setting m_bWorking.
        /// </summary>
        protected object m_lockBase;
		/// <summary>
		/// Holds either an item key or, for items found by position, the source index written as a
		/// decimal string.
		/// </summary>
		protected string m_strSelectedItem;
		/// <summary>
		/// True while the load loop still has source items after the one it just took.
		/// </summary>
		protected bool m_bPendingAdds;
		/// <summary>
		/// Called for an item that has no Binder yet, just before that item is added to the list.
		/// </summary>
		protected ObjectLoaded m_objLoaded;
        protected CoreDispatcher m_dispatcher;
        protected bool m_bWorking = false;
        protected bool m_bDisposed = false;
		/// <summary>
		/// Source count recorded after the last LoadAll, so HasMoreItems reloads a Full source
		/// whenever its count has since changed.
		/// </summary>
		protected long m_nLastCount;
		protected CDalvidexMultipleItemViewPage m_ownerPage = null;

		/// <summary>
		/// Static, so it counts adds across all instances; it is raised with Interlocked because
		/// loads can run at the same time, and is used only in log output.
		/// </summary>
		public static int AddCount = 0;

		#endregion //Members

		#region Constructors
		/// <summary>
		/// For a cached source that is not Full and not ManualLoad, LoadAll starts on the thread
		/// pool; HasMoreItems takes the same lock, so it waits until that first load ends.
		/// </summary>
		public CDalvidexListDataSource(IDalvidexDataHolderCollection Source, CoreDispatcher Dispatcher)
		{
			m_source = Source;
			m_lockBase = new object();
			m_dispatcher = Dispatcher;
			if (m_source.IsCached && (!m_source.Full) && !m_source.ManualLoad)
				Task.Run(() =>
				{
					lock (m_lockBase)
					{
						m_source.LoadAll();
						m_nLastCount = m_source.CountProp;
					}
				});
		}
		#endregion //Constructors

		#region Properties
		public string XmlTemplate
        {
            get; set;
        }

        public CDalvidexMultipleItemViewPage OwnerPage
        {
			get
			{
				return m_ownerPage;
			}
			set
			{
				m_ownerPage = value;
			}
        }

		public string SelectedItem
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strSelectedItem; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				try
				{
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::SelectedItem entering...");
					IDalvidexDataHolder objOld = null;
					// Each lookup tries the string as a key first, then as an index: "3" with no
					// key "3" resolves to m_source[3]. A non-numeric string with no matching key
					// throws and is logged. If the old lookup throws, the new value is not stored;
					// if the new lookup throws, the value is stored but no binder is updated.
					if (!CStringUtils.IsEmptyString(m_strSelectedItem))
					{
						objOld = m_source[m_strSelectedItem];
						if (objOld == null)
							objOld = m_source[int.Parse(m_strSelectedItem)];
					}
					m_strSelectedItem = value;
					IDalvidexDataHolder objNew = null;
					if (m_strSelectedItem != null)
					{
						objNew = m_source[m_strSelectedItem];
						if (objNew == null)
							objNew = m_source[int.Parse(m_strSelectedItem)];
					}

					// Binders are refreshed only for holders that implement
					// INotifyPropertyChanged, while SelectionChanged is raised only when an owner
					// page is set.
					if (objOld is INotifyPropertyChanged && objOld.Binder != null)
					{
						objOld.Binder.IsSelected = false;
						objOld.Binder.Refresh();
					}
					if (objNew is INotifyPropertyChanged && objNew.Binder != null)
					{
						objNew.Binder.IsSelected = true;
						objNew.Binder.Refresh();
					}
					if (m_ownerPage != null)
					{
						objOld?.SelectionChanged();
						objNew?.SelectionChanged();
					}
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::SelectedItem exiting...");
				}
				catch (Exception ex)
				{
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::SelectedItem error:" + ex.Message);
				}
			}
		}
		public bool PendingAdds { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_bPendingAdds; } }
		public ObjectLoaded OnObjectLoaded { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_objLoaded; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { m_objLoaded = value; } }
		public bool IsWorking { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_bWorking; } }
		#endregion //Properties

		#region Public methods

		/// <summary>
		/// Empty selection clears the flag; a keyed item matches by ordinal key; an unkeyed item
		/// matches when the selection parses to its position in the source.
		/// </summary>
		private void CheckSelected(IDalvidexDataHolder Item)
		{
			// Get the currently selected item based on the IsSelected property of the
			//		data holder object...
			if (Item.Binder != null)
			{
				if (CStringUtils.IsEmptyString(m_strSelectedItem))
					Item.Binder.IsSelected = false;
				else if (Item.Key != null)
					Item.Binder.IsSelected = m_strSelectedItem.Equals(Item.Key, StringComparison.Ordinal);
				else
					Item.Binder.IsSelected = (int.Parse(m_strSelectedItem) == m_source.ObjectIndex(Item));
			}
		}
		private async Task<IDalvidexDataHolder> GetCurrentItem()
		{
			try
			{
				// Sources that throw NotImplementedException for the async call are read through
				// the synchronous CurrentItem instead.
				return await m_source.GetCurrentItemAsync();
			}
			catch (NotImplementedException)
			{
				return m_source.CurrentItem;
			}
		}
		public bool HasMoreItems
		{
			get
			{
				if (m_bDisposed)
					return false;
				try
				{
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::HasMoreItems entering...");
					lock (m_lockBase)
					{
						// Reload errors are only logged, and the counts below are then read as
						// they stand.
						if (m_source.IsCached && (!m_source.Full || m_nLastCount != m_source.CountProp) && !m_source.ManualLoad)
						{
							try
							{
								m_source.LoadAll();
								m_nLastCount = m_source.CountProp;
							}
							catch (Exception ex)
							{
								LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::HasMoreItems failed. {0}", ex.Message);
							}
						}
					}
					bool bRes = false;
					// E.g. source 50 and Count 20 gives true; when the counts are equal, a cached
					// source reports false and a non-cached one reports true until IsEof.
					if (m_source.CountProp > Count) bRes = true;
					else {
						if(!m_source.IsCached)
							bRes = (!m_source.IsEof);
					}
					if (!bRes)
					{
						// With nothing left, ModelChanged is cleared and the wait UI is hidden at
						// once.
						m_source.ModelChanged = false;
						if (m_ownerPage != null)
							m_ownerPage.HideWaitUi();
					}
					else
					{
						if (m_ownerPage != null)
						{
							m_ownerPage.ShowWaitUi();
							// The wait UI is shown and a thread-pool timer hides it after 2
							// seconds, whether or not a load has run by then.
							var timer = ThreadPoolTimer.CreateTimer(
								(ThreadPoolTimer t) =>
								{
									if (m_ownerPage != null)
									{
										m_ownerPage.HideWaitUi();
									}
								}, TimeSpan.FromSeconds(2));
						}
					}
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::HasMoreItems exiting...");
					return bRes;
				}
				catch (Exception ex)
				{
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::HasMoreItems failed: " + ex.Message);
					// On failure the view is told more items exist, so it keeps asking.
					return true;
				}
			}
		}

		/// <summary>
		/// Polls every 10 ms, so Refresh runs it via Task.Run to keep the UI thread free.
		/// </summary>
		private void WaitWhileWorking()
		{
			while (m_bWorking)
				CDalvidexThreadingUtils.Wait(10);
		}

		public IAsyncOperation<LoadMoreItemsResult> LoadMoreItemsAsync(uint count)
		{
			// E.g. Count 20, count 10, source 50: items 20 to 29 are added and the result is 10. A
			// non-cached source is read through a cursor, which StartBrowseAsync opens on the
			// first load and MoveNextAsync advances after each item.
			return AsyncInfo.Run(async (c) =>
			{
				uint nresult = 0;
				try
				{
					LoggerManager.DebugLog(GetType(), "{0} Loading data async. count = {1} Items = {2}",
						m_source.Name, count, Count);
					if (m_bDisposed)
						return new LoadMoreItemsResult { Count = 0 };
					int nGlobalCountStart = 0;
					lock (m_lockBase)
					{
						nGlobalCountStart = Count;
						m_bWorking = true;
					}
					CheckReentrancy();

					var nLocalCountStart = Count;

					if ((nLocalCountStart == 0) && !m_source.IsCached && (!m_source.IsEof))
					{
						// Start off by moving to the first item...
						await m_source.StartBrowseAsync();
					}
					while (nGlobalCountStart < m_source.CountProp && nresult < count)
					{
						// This assumes the list mirrors the first Count items of the source in the
						// same order.
						var obj = m_source[nGlobalCountStart++];
						m_bPendingAdds = nGlobalCountStart < m_source.CountProp;
						CheckSelected(obj);
						// A duplicate by key is skipped but still counted in nresult, so the view
						// sees progress.
						if (!Contains(obj))
						{
							var d1 = DateTime.Now;
							// We have to do this by hand, collection is bound to a view already,
							//		and we want to fetch more data even if a current item is not bound
							//		yet because of low bandwidth or hardware...

							// If item has no binder, tell  it to get ready.
							if (m_objLoaded != null && obj.Binder == null)
								m_objLoaded(obj);

							// The add runs on the dispatcher and is awaited, so each item is in
							// the list before the next is read; Add exceptions are dropped.
							await Task.WhenAll(m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
							{
								try
								{
									base.Add(obj);
								}
								catch (Exception)
								{
								}
							}).AsTask());

							var d2 = DateTime.Now;
							LoggerManager.DebugLog(GetType(), string.Format("DalvidexListDataSource::Add called {0} times. ({1})",
								Interlocked.Increment(ref AddCount), (d2 - d1).TotalMilliseconds));
						}
						nresult++;
						if (!m_source.IsCached)
							await m_source.MoveNextAsync();
					}
					m_bPendingAdds = false;
					if (nresult <= count && !m_source.IsCached && (!m_source.IsEof))
					{
						// A non-cached source that is still empty and not at EOF has its browse
						// restarted.
						if ((m_source.CountProp == 0) && (!m_source.IsEof))
						{
							await m_source.StartBrowseAsync();
						}
					}
					lock (m_lockBase)
						m_bWorking = false;

					return new LoadMoreItemsResult() { Count = nresult };
				}
				catch (Exception ex)
				{
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::LoadMoreitemsAsync error: {0}", ex.Message);
					return new LoadMoreItemsResult() { Count = 0 };
				}
				finally
				{
					LoggerManager.DebugLog(GetType(), "{0} DalvidexListDataSource::Load async completed.", m_source.Name);
					// Clears the flag on every exit, including the disposed early return and
					// errors.
					m_bWorking = false;
				}
			});
		}
        #endregion Public Methods
        #region Sync Base methods handling

        /// <summary>
        /// Items with keys are compared by ordinal key; an item with an empty key falls back to the
        /// base collection's equality check.
        /// </summary>
        public new bool Contains(IDalvidexDataHolder Item)
        {
            if (CStringUtils.IsEmptyString(Item.Key))
                return base.Contains(Item);
            foreach (IDalvidexDataHolder item in this)
            {
                if (Item.Key.Equals(item.Key, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
        #endregion //Sync base methods handling
        #region IDisposable implementation

        /// <summary>
        /// Declared async void, so callers cannot await it and its exceptions stop at the catch
        /// below.
        /// </summary>
        public async void Refresh()
		{
			if (m_bDisposed)
				return;

			if (m_source != null)
			{
				LoggerManager.DebugLog(GetType(),
					"DalvidexListDataSource({0})::Refresh starting...", m_source.Name);
				try
				{
					if (m_bWorking)
					{
						LoggerManager.DebugLog(GetType(),
							"DalvidexListDataSource({0})::Refresh early exiting (nested call)...", m_source.Name);
						// A running load or refresh is awaited off the UI thread before this
						// refresh claims m_bWorking.
						await Task.Run(() => { WaitWhileWorking(); });
						LoggerManager.DebugLog(GetType(), "Wait finished...");
					}
					m_bWorking = true;
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::Refresh: Calling Clear()");
					// Clear goes through the ClearItems override, which queues the removal on the
					// dispatcher without waiting for it.
					Clear();
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::Refresh: Clear() completed.");
					if (!m_source.IsCached)
					{
						// A non-cached source is emptied and its browse ended, so a later load at
						// Count 0 restarts it with StartBrowseAsync.
						m_source.Clear();
						m_source.EndBrowse();
					}
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::Refresh: Calling OnCollectionChanged()");
					OnCollectionChanged(
						 new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
							 System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
					LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::Refresh: OnCollectionChanged() completed.");
					lock (m_lockBase)
						m_bWorking = false;
					LoggerManager.DebugLog(GetType(),
						"DalvidexListDataSource({0})::Refresh finished...", m_source.Name);
				}
				catch (Exception ex)
				{
					LoggerManager.DebugLog(GetType(),
						"DalvidexListDataSource({0})::Refresh failed... {1}", m_source.Name, ex.Message);
					m_bWorking = false;
				}
			}
		}

		/// <summary>
		/// Posts base.ClearItems to the dispatcher and returns at once; errors from both posting
		/// and clearing are dropped.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override void ClearItems()
		{
			try
			{
				var t = m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
				{
					try
					{
						base.ClearItems();
					}
					catch
					{ }
				});
			}
			catch
			{ }
		}

		/// <summary>
		/// The finalizer passes false and leaves m_bDisposed unset, but the shared Dispose body
		/// still clears the list and drops the references.
		/// </summary>
		~CDalvidexListDataSource()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			// The flag is set before cleanup, so HasMoreItems and later loads bail out at once.
			Dispose(m_bDisposed = true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			try
			{
				// Clear the base collection
				Clear();
				m_source = null;
				m_objLoaded = null;
				m_ownerPage = null;
				this.m_sc = null;
			}
			catch (Exception ex)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexListDataSource::Dispose failed: " + ex.Message);
			}
		}

		/// <summary>
		/// A negative idx means the selected item, looked up by key only; any other idx reads this
		/// list, and an idx past the end does nothing.
		/// </summary>
		public void refreshItem(int idx)
		{
			IDalvidexDataHolder obj = null;
			if (idx < 0)
			{
				if (!CStringUtils.IsEmptyString(m_strSelectedItem))
					obj = m_source[m_strSelectedItem];
			}
			else
			{
				if (idx < Count)
					obj = this[idx];
			}
			obj?.SelectionChanged();
		}

		#endregion //IDisposable implementation
	}
}
