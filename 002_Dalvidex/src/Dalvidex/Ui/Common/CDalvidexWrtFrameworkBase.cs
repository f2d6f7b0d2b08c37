using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.System.Profile;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Dalvidex.DalvidexUtils;
using Dalvidex.Interfaces;
using Dalvidex.Replicator.Win8Client;
using Dalvidex.Update.Common;

namespace Dalvidex.Ui.Common
{
	/// <summary>
	/// Hosts the installed apps: finds them in the local folder, registers their replication
	/// databases, runs the updater and reports each app to the container.
	/// </summary>
	public abstract class CDalvidexWrtFrameworkBase
	{
		#region Fields

		protected IDalvidexAppContainer m_container;
		protected List<CDalvidexWrtAppBase> m_lstApplications;
		protected CDalvidexWrtAppBase m_defaultApp;
		protected string m_strFrameworkVersion;
		protected string m_strDeviceId;
		protected CDalvidexReplicatorClient m_replicator;
		protected CDalvidexUpdateTaskBase m_updater;

		#endregion

		#region Constructors

		public CDalvidexWrtFrameworkBase(IDalvidexAppContainer Container)
		{
			m_container = Container;
			m_lstApplications = new List<CDalvidexWrtAppBase>();
		}

		#endregion

		#region Abstract Methods

		protected abstract CDalvidexUpdateTaskBase CreateUpdater();

		protected abstract CDalvidexWrtAppBase CreateApplication(string AppPath, CDalvidexWrtFrameworkBase Framework, string DbLicense);

		protected abstract CDalvidexWrtAppBase CreateApplication(string AppPath, CDalvidexWrtFrameworkBase Framework, CDalvidexIniFileHandler ConfigFile);

		protected abstract void GenerateFrameworkVersionString();

		public abstract void CopyToClipboard(string TextData);

		#endregion

		#region Public Properties

		public virtual bool IsSingleApplication => false;

		public bool IsPhoneDevice
		{
			get { return AnalyticsInfo.VersionInfo.DeviceFamily.Equals("Windows.Mobile", StringComparison.OrdinalIgnoreCase); }
		}

		public bool IsWinIoT
		{
			get { return AnalyticsInfo.VersionInfo.DeviceFamily.Equals("Windows.IoT", StringComparison.OrdinalIgnoreCase); }
		}

		public string FrameworkVersion
		{
			get
			{
				if (m_strFrameworkVersion == null)
					GenerateFrameworkVersionString();
				return m_strFrameworkVersion;
			}
			set { m_strFrameworkVersion = value; }
		}

		public string LocalIpAddress
		{
			get { return GetLocalIpAddress(); }
		}

		public string UpdatePrompt { get; set; }

		public IBackgroundKeeper Keeper { get; set; }

		public IDalvidexAppContainer Container
		{
			get { return m_container; }
		}

		/// <summary>
		/// Called when an app was installed or its database renewed: the container rebuilds its
		/// list and runs Initialize again.
		/// </summary>
		public ApplicationInstalled OnApplicationInstalled { get; set; }

		/// <summary>
		/// Run once, on the UI thread, when the next initialisation has finished.
		/// </summary>
		public OnLaunchedApp InitApp { get; set; }

		public CDalvidexWrtAppBase ActiveApplication { get; set; }

		public int ApplicationCount
		{
			get { lock (m_lstApplications) return m_lstApplications.Count; }
		}

		public CDalvidexUpdateTaskBase Updater
		{
			get { return m_updater; }
		}

		/// <summary>
		/// The settings of the default app (its license.ini); null while no app is installed.
		/// </summary>
		public CDalvidexIniFileHandler ConfigFile
		{
			get { return m_defaultApp?.Config; }
		}

		public CDalvidexRplConsolePage ReplicatorConsole
		{
			get { return m_replicator?.CreateConsole(); }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Each folder of the local folder that holds a license.ini is an installed app.
		/// InitComplete runs once per app, when its preferences are loaded; InitializeComplete
		/// once at the end.
		/// </summary>
		public virtual async void Initialize(OnApplicationInitialized InitComplete, OnFrameworkInitializeCompleted InitializeComplete)
		{
			lock (m_lstApplications)
				m_lstApplications.Clear();
			m_defaultApp = null;

			StorageFolder root = ApplicationData.Current.LocalFolder;
			if (m_replicator == null)
				m_replicator = new CDalvidexReplicatorClient(root.Path) { TerminalId = GetDeviceID() };

			CoreWindow window = CoreWindow.GetForCurrentThread();

			try
			{
				foreach (StorageFolder folder in await root.GetFoldersAsync())
				{
					try
					{
						CDalvidexIniFileHandler ini = await LoadLicenseFile(folder);
						if (ini == null)
							continue;

						CDalvidexWrtAppBase app = CreateApplication(folder.Path, this, ini);
						if (ini.FileUtils == null)
							ini.FileUtils = app;

						app.Folder = folder.Name;
						app.InstalledPath = folder.Path;
						if (window != null)
							app.AppDispatcher = window.Dispatcher;

						lock (m_lstApplications)
							m_lstApplications.Add(app);
						if (m_defaultApp == null)
							m_defaultApp = app;

						RegisterReplicator(folder.Name, ini, app);
						await app.LoadPreferences(InitComplete);
					}
					catch (Exception e)
					{
						LoggerManager.DebugLog(GetType(), "DalvidexWrtFrameworkBase::Initialize cannot load '{0}': {1}", folder.Name, e.Message);
					}
				}

				if (!m_replicator.IsRunning)
					m_replicator.Run();

				StartUpdater();
			}
			catch (Exception e)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexWrtFrameworkBase::Initialize failed: {0}", e.Message);
			}

			InitializeComplete?.Invoke();
			RunInitApp();
		}

		/// <summary>
		/// Copies the bundled app folder into the local folder under the same name, sub-folders
		/// included, keeping files that are already there.
		/// </summary>
		public async Task InstallApplication(StorageFolder Source, ProgressBar Progress)
		{
			StorageFolder target = await ApplicationData.Current.LocalFolder.CreateFolderAsync(Source.Name, CreationCollisionOption.OpenIfExists);
			IReadOnlyList<StorageFile> files = await Source.GetFilesAsync();

			if (Progress != null)
			{
				Progress.Maximum = files.Count;
				Progress.Value = 0;
			}

			await CopyFolderAsync(Source, target, files, Progress);
		}

		public CDalvidexWrtAppBase GetApplicationByIndex(int Index)
		{
			lock (m_lstApplications)
				return (Index >= 0 && Index < m_lstApplications.Count) ? m_lstApplications[Index] : null;
		}

		public CDalvidexWrtAppBase FindApplicationByName(string Name)
		{
			lock (m_lstApplications)
				return m_lstApplications.FirstOrDefault(a => string.Equals(a.Name, Name, StringComparison.OrdinalIgnoreCase));
		}

		public CDalvidexWrtAppBase FindApplicationByLicense(string License)
		{
			lock (m_lstApplications)
				return m_lstApplications.FirstOrDefault(a => string.Equals(a.License, License, StringComparison.OrdinalIgnoreCase));
		}

		public CDalvidexWrtAppBase FindApplicationByDbLicense(string DbLicense)
		{
			lock (m_lstApplications)
				return m_lstApplications.FirstOrDefault(a => string.Equals(a.Database, DbLicense, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// A licensed app that is not installed yet: it lives in a folder named after its database
		/// licence, which the updater fills.
		/// </summary>
		public CDalvidexWrtAppBase AddNewApplication(string DbLicense)
		{
			CDalvidexWrtAppBase app = FindApplicationByDbLicense(DbLicense);
			if (app != null)
				return app;

			app = CreateApplication(ApplicationData.Current.LocalFolder.Path, this, DbLicense);
			app.Folder = DbLicense;
			lock (m_lstApplications)
				m_lstApplications.Add(app);
			return app;
		}

		/// <summary>
		/// The app's database was installed anew: its replicator is dropped and the container
		/// rebuilds the list, which registers it again.
		/// </summary>
		public void ApplicationInstalled(string DbLicense)
		{
			CDalvidexWrtAppBase app = FindApplicationByDbLicense(DbLicense);
			if (app != null && app.Folder != null && m_replicator != null)
				m_replicator.RemoveDatabase(app.Folder);

			OnApplicationInstalled?.Invoke();
		}

		public CDalvidexReplicationDatabase GetReplicator(string AppKey)
		{
			if (m_replicator == null || CStringUtils.IsEmptyString(AppKey))
				return null;
			return m_replicator.GetDatabase(AppKey);
		}

		/// <summary>
		/// Removes an app: it is stopped, dropped from the list and from the replicator, and its
		/// folder is deleted.
		/// </summary>
		public async Task<bool> UninstallApplication(CDalvidexWrtAppBase Application)
		{
			if (!(await Application.RequestStop()))
				return false;

			lock (m_lstApplications)
				m_lstApplications.Remove(Application);
			if (m_defaultApp == Application)
				m_defaultApp = GetApplicationByIndex(0);
			if (ActiveApplication == Application)
				ActiveApplication = null;
			if (m_replicator != null && Application.Folder != null)
				m_replicator.RemoveDatabase(Application.Folder);

			StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(Application.AppPath);
			await folder.DeleteAsync(StorageDeleteOption.PermanentDelete);
			return true;
		}

		public void ReplicateNow()
		{
			if (m_replicator == null)
				return;
			if (!m_replicator.IsRunning)
				m_replicator.Run();
			foreach (string key in m_replicator.Databases.Keys.ToList())
				m_replicator.StartDatabase(key);
		}

		public void UpdateNow()
		{
			m_updater?.UpdateNow();
		}

		public void StopReplicators()
		{
			m_replicator?.Stop();
		}

		public void Stop()
		{
			StopReplicators();
			m_updater?.Stop();
		}

		public void OrientationChanged()
		{
			ActiveApplication?.VisualConditionsChanged();
		}

		/// <summary>
		/// A device id of this app on this machine (GUID form), kept for the session.
		/// </summary>
		public string GetDeviceID()
		{
			if (m_strDeviceId == null)
				m_strDeviceId = new EasClientDeviceInformation().Id.ToString();
			return m_strDeviceId;
		}

		/// <summary>
		/// The first IPv4 address of a connected network adapter; null when there is none.
		/// </summary>
		public string GetLocalIpAddress()
		{
			foreach (HostName host in NetworkInformation.GetHostNames())
			{
				if (host.Type == HostNameType.Ipv4 && host.IPInformation != null && host.IPInformation.NetworkAdapter != null)
					return host.CanonicalName;
			}
			return null;
		}

		#endregion

		#region Protected Methods

		protected async Task<CDalvidexIniFileHandler> LoadLicenseFile(StorageFolder AppFolder)
		{
			StorageFile file = await AppFolder.TryGetItemAsync("license.ini") as StorageFile;
			if (file == null)
				return null;

			CDalvidexIniFileHandler ini = new CDalvidexIniFileHandler(null);
			using (Stream input = await file.OpenStreamForReadAsync())
			{
				if (!(await ini.LoadFile(file.Name, new StreamReader(input))))
					return null;
			}
			return ini;
		}

		/// <summary>
		/// A database already registered keeps running (Initialize runs again whenever the list
		/// changes); ApplicationInstalled drops one whose files were renewed.
		/// </summary>
		protected void RegisterReplicator(string AppKey, CDalvidexIniFileHandler Config, IDalvidexFileUtils FileUtils)
		{
			if (m_replicator.GetDatabase(AppKey) != null)
				return;
			if (m_replicator.AddDatabase(AppKey, Config, FileUtils, false) != null)
				m_replicator.StartDatabase(AppKey);
		}

		protected void StartUpdater()
		{
			if (m_updater != null)
				return;

			CDalvidexUpdateTaskBase updater = CreateUpdater();
			updater.LoadPreferences(ConfigFile);
			if (updater.Initialize())
			{
				m_updater = updater;
				m_updater.Run();
			}
		}

		/// <summary>
		/// InitApp is taken before it runs, so it runs once.
		/// </summary>
		protected async void RunInitApp()
		{
			OnLaunchedApp initApp = InitApp;
			if (initApp == null)
				return;
			InitApp = null;

			CoreDispatcher dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
			await dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => initApp());
		}

		protected async Task CopyFolderAsync(StorageFolder Source, StorageFolder Target, IReadOnlyList<StorageFile> Files, ProgressBar Progress)
		{
			foreach (StorageFile file in Files)
			{
				if (await Target.TryGetItemAsync(file.Name) == null)
					await file.CopyAsync(Target, file.Name, NameCollisionOption.FailIfExists);
				if (Progress != null)
					Progress.Value += 1;
			}

			foreach (StorageFolder sub in await Source.GetFoldersAsync())
			{
				StorageFolder subTarget = await Target.CreateFolderAsync(sub.Name, CreationCollisionOption.OpenIfExists);
				await CopyFolderAsync(sub, subTarget, await sub.GetFilesAsync(), null);
			}
		}

		#endregion
	}
}
