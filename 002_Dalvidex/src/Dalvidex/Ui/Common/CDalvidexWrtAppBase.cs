/*
 * Holds the per-app state for a script-driven app running on Windows Runtime, and resolves every
 * file name the app uses. Relative names become paths under the app folder, its icon and files
 * folders, a language folder for translated copies, or a writable folder when the package is
 * read-only. GetAbsolutePath and GetAbsoluteIconPath cache their answers and probe the disk
 * through FileExists, which blocks while it polls. The constructor needs the framework, and a
 * config handler if the app is to be runnable. LoadPreferences then reads the app's name, icon and
 * description. RequestStop tears down GPS, sound, devices, maintenance, the script runtime and the
 * page stack, in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Devices.Geolocation;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Dalvidex.Css;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Core;
using Dalvidex.Ui.Base;
using Dalvidex.Ui.Common.Controls;
using Dalvidex.Replicator.Win8Client;
using Dalvidex.DalvidexUtils;
using ParserLib;
using ParserLib.Interfaces;

namespace Dalvidex.Ui.Common
{
	public abstract partial class CDalvidexWrtAppBase : IDalvidexLocationSource, IDalvidexAppController, IDalvidexFileUtils, IDalvidexObjectFactory, IScriptCompletionObserver, IDisposable
	{
		/// <summary>
		/// Set by the constructor, which throws when no framework is passed, so it is never null
		/// afterwards.
		/// </summary>
		protected CDalvidexWrtFrameworkBase m_framework;
		protected CDalvidexSoundManager m_soundmanager;
		protected CDalvidexIniFileHandler m_config;
		/// <summary>
		/// LoadPreferences points this at the same handler as m_config.
		/// </summary>
		protected CDalvidexIniFileHandler m_appConfig;
		protected StorageFolder m_files;
		protected StorageFolder m_icons;
		/// <summary>
		/// LoadPreferences first sets this to the app folder name, then replaces it with the app
		/// node's name when that is not empty.
		/// </summary>
		protected string m_strName;
		protected string m_strAppFolder;
		protected string m_strRootPath;
		/// <summary>
		/// The root that relative names are joined to, and the base for the icons, files and fonts
		/// folders built in the constructor.
		/// </summary>
		protected string m_strAppPath;
		protected string m_strAppIconPath;
		protected string m_strFilesPath;
		protected string m_strFontsPath;
		protected string m_strIcon;
		protected string m_strLicense;
		protected string m_strDatabase;
		/// <summary>
		/// The page stack; its top is CurrentPage, and enumerating it yields the top page first,
		/// which gives GetEditWindows its order.
		/// </summary>
		protected Stack<Page> m_pages;
		protected string m_strXmlFileEncoding;
		protected CDalvidexApplication m_app;
		/// <summary>
		/// Held while RequestStop terminates the runtime and clears m_app and m_sysInfo.
		/// </summary>
		protected object m_appLocker;
		protected Page m_root;
		protected int m_nChangeDepth;
		protected Brush m_ccBackground;
		protected Brush m_ccBackground50;
		protected Brush m_ccForeground;
		protected List<CDalvidexMaintenanceItem> m_lstMaintenances;
		protected Task m_tskMaintenance;
		protected bool m_bStopMaintenance;
		protected bool m_bMaintenanceRunning;
		protected AutoResetEvent m_evMaintenance;
		protected Queue<CDalvidexFailException> m_lstPostedMsgs;
		protected bool m_bShowing;
		protected bool m_bCanRun;
		protected bool m_bDatabasePresent;
		protected DisplayOrientations m_currentOrientation;
		protected Geolocator m_geolocator;
		protected DateTime m_lastPositionTime;
		protected Geoposition m_lastPosition;
		protected PositionStatus m_lastStatus;
		protected CDalvidexCssObjectCache m_cssCache;
		protected string m_strUpdatePrompt;
		protected ConcurrentBag<string> m_lstFileNotFoundList;
		protected CoreDispatcher m_dispatcher;
		protected ConcurrentDictionary<string, string> m_lstFullFilenames;
		protected string m_strInstalledPath;
		protected string m_strAppWritePath;
		protected ImageFirstLoadPlace m_lastTried;
		protected StackPage m_stkPage;
		protected List<PostRefreshData> m_lstRefreshData;
		protected string m_strTranslationPath;
		/// <summary>
		/// Caches keyed by the backslash-normalised relative name; once a name is here, later calls
		/// return the stored path without checking the disk again.
		/// </summary>
		protected Dictionary<string, string> m_lstAbsolutePaths;
		protected Dictionary<string, string> m_lstIconPaths;
		protected bool m_bExecutingNodes;
		protected bool m_bAppStarting;
		protected object m_locker;
		/// <summary>
		/// Changed only with Interlocked around node runs, so RequestStop can see whether scripts
		/// are still executing.
		/// </summary>
		protected int m_nNodesRunning;
		protected bool m_bWaitForOrientationChange;
		protected ResourceLoader m_rsc;
		protected CDalvidexRaspiGpio m_gpio;
		protected CDalvidexRaspiI2cController m_i2c;
		protected double m_dScreenRatio;
		protected bool m_bFixedOrientation;
		protected double m_dScreenWidth;
		protected double m_dScreenHeight;
		protected string m_strAppDescription;
		protected CDalvidexSystemInfo m_sysInfo;
		protected CoreCursor m_cursor;
		protected CDalvidexImageUrlTrader m_imageCache;
		protected string m_strLastUser;
		/// <summary>
		/// The flyout ShowGroupDrawer has open, or null; Toggle uses it to decide between hiding
		/// and opening.
		/// </summary>
		protected Flyout m_drawer;

		public abstract Task CaptureCanvasImage(Canvas Image, Brush DrawColor, CDalvidexDataObject Host, string PropName);
		public abstract Task<StorageFile> CapturePhotoUsingDeviceCameraAsync();
		public abstract StorageFolder RenderPdfAsImage(StorageFile File);
		public abstract CDalvidexMultipleItemViewPage CreateContentsPage(string PageClassName, IDalvidexDataHolder Host, CDalvidexPropData PropData);
		public abstract Windows.Foundation.IAsyncOperation<bool> LaunchUriWrapperAsync(Uri u);
		public abstract void SetEncoderPixelData(BitmapEncoder Encoder, BitmapPixelFormat PixelFormat, BitmapAlphaMode AlphaMode, uint PixelWidth, uint PixelHeight, double ResWidth, double ResHeight, IBuffer PixelBuffer);
		protected abstract CDalvidexEditPage CreateEditPage();
		protected abstract IRuntimeObject CreateUserInterface(CDalvidexApplication DalvidexApplication);
		protected abstract IRuntimeObject CreateReplica(CDalvidexApplication DalvidexApplication);
		protected abstract CDalvidexStandardMenuBase CreateStandardMenu();
		protected abstract CDalvidexEditPage CreateCalendarViewPage(Dalvidex.Xml.XmlNode Item, CDalvidexDataCollection TargetCollection, int Mask);
		protected abstract CDalvidexEditPage CreateListViewPage(CDalvidexLinkResolverItem Item);
		protected abstract CDalvidexEditPage CreateListViewPage();
		public abstract void EndUpdateCycle(string StatusMessage);

		/// <summary>
		/// -1 means the resolution is not known yet; the Resolution getters return it unchanged
		/// until it is positive.
		/// </summary>
		protected double m_dResolutionWidth = -1d;
		protected double m_dResolutionHeight = -1d;
		protected double m_dDisplayWidth = -1d;
		protected double m_dDisplayHeight = -1d;
		/// <summary>
		/// The dialog ShowMessageDialog is awaiting, kept so CloseDialog can hide it; null when
		/// none is showing.
		/// </summary>
		private ContentDialog messageBoxResult = null;

		/// <summary>
		/// Without a config handler the app is built but marked not runnable, and the
		/// posted-message queue and current orientation are left unset.
		/// </summary>
		public CDalvidexWrtAppBase(string AppPath, CDalvidexWrtFrameworkBase Framework, CDalvidexIniFileHandler ConfigFile)
		{
			if ((m_framework = Framework) == null)
				throw new ArgumentException("Runtime Error. Cannot create application without containing framework.");
			m_lstRefreshData = new List<PostRefreshData>();
			m_lstAbsolutePaths = new Dictionary<string, string>();
			m_lstIconPaths = new Dictionary<string, string>();
			m_config = ConfigFile;
			m_strXmlFileEncoding = "iso-8859-1";
			m_bCanRun = true;
			m_strAppPath = AppPath;
			m_strAppIconPath = Path.Combine(m_strAppPath, "icons");
			m_strFilesPath = Path.Combine(m_strAppPath, "files");
			m_strFontsPath = Path.Combine(m_strAppPath, "fonts");
			m_pages = new Stack<Page>();
			if (m_config != null)
			{
				string encoding = m_config.GetValue("XmlEncoding");
				if (!CStringUtils.IsEmptyString(encoding))
					m_strXmlFileEncoding = encoding;
				m_strLicense = m_config.GetValue("License");
				// With no Database key the name is the first eight characters of License, so
				// Substring needs a license at least that long; a shorter or null license throws
				// here.
				if (CStringUtils.IsEmptyString(m_strDatabase = m_config.GetValue("Database")))
					m_strDatabase = m_strLicense.Substring(0, 8);
				m_lstPostedMsgs = new Queue<CDalvidexFailException>();
				m_currentOrientation = DisplayInformation.GetForCurrentView().CurrentOrientation;
			}
			else
				m_bCanRun = false;
			m_appLocker = new object();
			m_cssCache = new CDalvidexCssObjectCache();
			m_lstFileNotFoundList = new ConcurrentBag<string>();
			m_lstFullFilenames = new ConcurrentDictionary<string, string>();
			m_lastTried = ImageFirstLoadPlace.IconFolder;
			m_strTranslationPath = string.Empty;
			// Needs m_strAppPath, which is assigned above, because it probes language folders
			// inside the app folder.
			GetTranslationPath();
			m_locker = new object();
			// With no window on this thread, m_dispatcher and m_rsc stay null, and the methods
			// that call m_dispatcher.RunAsync need this object to have been built on a window's
			// thread.
			CoreWindow coreWindow = CoreWindow.GetForCurrentThread();
			if (coreWindow != null)
			{
				m_dispatcher = coreWindow.Dispatcher;
				m_rsc = ResourceLoader.GetForCurrentView("PriraDex/Resources");
			}
			if (Window.Current != null)
			{
				m_dScreenWidth = Window.Current.Bounds.Width;
				m_dScreenHeight = Window.Current.Bounds.Height;
			}
		}

		public string Name
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strName; }
		}

		public string Description
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strAppDescription; }
		}

		public CDalvidexWrtFrameworkBase Framework
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_framework; }
		}

		public string Database
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strDatabase; }
		}

		public string AppPath
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strAppPath; }
		}

		public string Folder
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strAppFolder; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { m_strAppFolder = value; }
		}

		public CDalvidexApplication DalvidexApp
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_app; }
		}

		public CDalvidexIniFileHandler Config
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_config; }
		}

		public string IconPath
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strAppIconPath; }
			// A relative value is joined to the app path ("img" gives AppPath\img). An empty value
			// makes the icon folder the app folder itself, which GetAbsoluteIconPath takes to mean
			// there is no separate icon folder.
			set
			{
				if (!CStringUtils.IsEmptyString(value))
				{
					m_strAppIconPath = value;
					if (!Path.IsPathRooted(m_strAppIconPath))
						m_strAppIconPath = Path.Combine(m_strAppPath, value);
				}
				else
					m_strAppIconPath = m_strAppPath;
			}
		}

		public string FilesPath
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strFilesPath; }
			// A relative value is joined to the app path; an empty value restores the default
			// files subfolder rather than the app folder.
			set
			{
				if (!CStringUtils.IsEmptyString(value))
				{
					m_strFilesPath = value;
					if (!Path.IsPathRooted(m_strFilesPath))
						m_strFilesPath = Path.Combine(m_strAppPath, value);
				}
				else
					m_strFilesPath = Path.Combine(m_strAppPath, "files");
			}
		}

		public string Icon
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_strIcon; }
		}

		public Page CurrentPage
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if (m_pages.Count == 0)
					return null;
				return m_pages.Peek();
			}
		}

		public Brush CompanyBakColor
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_ccBackground; }
		}

		public Brush CompanyBakColor50
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_ccBackground50; }
		}

		public Brush CompanyForeColor
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_ccForeground; }
		}

		public bool IsRunnable
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_bCanRun; }
		}

		public double ResolutionWidth
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				double width = m_dResolutionWidth;
				if (width > 0d && !double.IsNaN(width) && !m_bFixedOrientation)
				{
					if (m_currentOrientation == DisplayOrientations.Landscape || m_currentOrientation == DisplayOrientations.LandscapeFlipped)
						width = Math.Max(m_dResolutionWidth, m_dResolutionHeight);
					else
						width = Math.Min(m_dResolutionWidth, m_dResolutionHeight);
				}
				return width;
			}
		}

		public double ResolutionHeight
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				double height = m_dResolutionHeight;
				if (height > 0d && !double.IsNaN(height) && !m_bFixedOrientation)
				{
					if (m_currentOrientation == DisplayOrientations.Landscape || m_currentOrientation == DisplayOrientations.LandscapeFlipped)
						height = Math.Min(m_dResolutionWidth, m_dResolutionHeight);
					else
						height = Math.Max(m_dResolutionWidth, m_dResolutionHeight);
				}
				return height;
			}
		}

		public DisplayOrientations DisplayOrientation
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_currentOrientation; }
		}

		public string InstalledPath
		{
			get { return m_strInstalledPath; }
			// An ms-appx: install location is the read-only package, so writable files are
			// redirected to the app's local data folder; see GetAbsoluteWritePath and
			// DatabasePath.
			set
			{
				m_strInstalledPath = value;
				if (m_strInstalledPath.StartsWith("ms-appx:", StringComparison.Ordinal))
					m_strAppWritePath = ApplicationData.Current.LocalFolder.Path;
			}
		}

		public CDalvidexSoundManager SoundManager
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_soundmanager; }
		}

		public int NodesRunning
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_nNodesRunning; }
		}

		public int PendingRefreshes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_lstRefreshData.Count; }
		}

		public double ScreenWidth
		{
			get { return m_dScreenWidth; }
		}

		public double ScreenHeight
		{
			get { return m_dScreenHeight; }
		}

		public double ScreenRatio
		{
			get { return m_dScreenRatio; }
			// Also published to scripts as a global macro, but only when an app runtime exists; a
			// value set earlier is not pushed later by this setter.
			set
			{
				m_dScreenRatio = value;
				if (m_app != null)
					m_app.SetGlobalMacro("##SCREEN_RATIO##", CStringUtils.SafeToString(value));
			}
		}

		public string License
		{
			get { return m_strLicense; }
			set { m_strLicense = value; }
		}

		public CoreDispatcher AppDispatcher { get; set; }

		public OnPageActivated OnPagePushed { get; set; }

		public OnPageActivated OnPagePopped { get; set; }

		public ProgressRing Progress { get; set; }

		public bool IsInputPaneOpen { get; set; }

		public CoreCursor Cursor
		{
			get { return m_cursor; }
		}

		/// <summary>
		/// The CSS object gets the stored resolution, not the orientation-adjusted values of the
		/// ResolutionWidth and ResolutionHeight properties.
		/// </summary>
		public CDalvidexCssBaseObject BuildCssObj(IDalvidexDataHolder SourceObject, CDalvidexPropData PropData, string PropName, int Mask, Type type)
		{
			CDalvidexCssBaseObject cssObject = m_cssCache.BuildCssObject(SourceObject, PropData, PropName, Mask, type);
			cssObject.ResolutionWidth = m_dResolutionWidth;
			cssObject.ResolutionHeight = m_dResolutionHeight;
			return cssObject;
		}

		/// <summary>
		/// Both accessors go straight to m_config, which the constructor allows to be null, so they
		/// need an app built with a config handler.
		/// </summary>
		public string GetConfigValue(string Key)
		{
			return m_config.GetValue(Key);
		}

		public void SetConfigValue(string Key, string Value)
		{
			m_config.SetValue(Key, Value);
		}

		/// <summary>
		/// Creates the locator only once; ReportInterval is in seconds and converted to
		/// milliseconds (10 becomes 10000). It then polls the status, which the StatusChanged
		/// handler updates, every 10 ms for up to about one second (100 polls) until it is
		/// Disabled, NotAvailable or Ready. It returns true in every case, including a timeout.
		/// </summary>
		public virtual bool StartGPS(uint ReportInterval = 10u)
		{
			if (m_geolocator == null)
			{
				m_geolocator = new Geolocator();
				m_geolocator.DesiredAccuracy = PositionAccuracy.Default;
				m_geolocator.ReportInterval = ReportInterval * 1000u;
				m_geolocator.StatusChanged += m_geolocator_StatusChanged;
				m_geolocator.PositionChanged += m_geolocator_PositionChanged;
				m_lastStatus = m_geolocator.LocationStatus;
			}
			int remaining = 1000;
			do
			{
				if (m_lastStatus == PositionStatus.Disabled || m_lastStatus == PositionStatus.NotAvailable || m_lastStatus == PositionStatus.Ready)
					return true;
				CDalvidexThreadingUtils.Wait(10);
				remaining -= 10;
			} while (remaining > 0);
			return true;
		}

		/// <summary>
		/// Returns 3 when there is no locator or it is not initialised and 4 when it is ready;
		/// every other status gives -1.
		/// </summary>
		public virtual int CheckGPSStatus()
		{
			if (m_geolocator == null)
				return 3;
			switch (m_geolocator.LocationStatus)
			{
				case PositionStatus.NotInitialized:
					return 3;
				case PositionStatus.Ready:
					return 4;
			}
			return -1;
		}

		protected virtual void m_geolocator_StatusChanged(Geolocator sender, StatusChangedEventArgs args)
		{
			m_lastStatus = args.Status;
		}

		protected virtual void m_geolocator_PositionChanged(Geolocator sender, PositionChangedEventArgs args)
		{
			m_lastPosition = args.Position;
			m_lastPositionTime = DateTime.Now;
		}

		/// <summary>
		/// Disposes only the GPIO object; DestroyGpio also disposes the I2C controller.
		/// </summary>
		public virtual void Stop()
		{
			StopGPS();
			StopSound();
			if (m_gpio != null)
			{
				m_gpio.Dispose();
				m_gpio = null;
			}
		}

		/// <summary>
		/// Resolution order: ms- URIs are returned as they are, slashes become backslashes, rooted
		/// paths are returned, then the cache is checked. After that comes the translated copy when
		/// a translation folder is set, Translation is true and the file exists, and otherwise the
		/// app folder. For example, "img/a.png" with translation "es" probes AppPath\es\img\a.png.
		/// The cache key ignores Translation, so whichever call resolves a name first decides the
		/// answer for both kinds of call.
		/// </summary>
		public string GetAbsolutePath(string FileName, bool Translation = true)
		{
			if (FileName.StartsWith("ms-", StringComparison.Ordinal))
				return FileName;
			string fileName = FileName.Replace("/", "\\");
			if (Path.IsPathRooted(fileName))
				return fileName;
			if (m_lstAbsolutePaths.ContainsKey(fileName))
				return m_lstAbsolutePaths[fileName];
			string result;
			if (!CStringUtils.IsEmptyString(m_strTranslationPath) & Translation)
			{
				string translationFolder = Path.Combine(m_strAppPath, m_strTranslationPath);
				string translatedPath = Path.Combine(translationFolder, fileName);
				// FileExists calls back into this method, but the translated path is rooted, so
				// that inner call returns at once.
				if (FileExists(translatedPath))
				{
					m_lstAbsolutePaths[fileName] = result = translatedPath;
					return result;
				}
			}
			m_lstAbsolutePaths[fileName] = result = Path.Combine(m_strAppPath, fileName);
			return result;
		}

		public string GetAbsoluteIconPath(string FileName)
		{
			string fileName = FileName.Replace("/", "\\");
			if (Path.IsPathRooted(fileName))
				return fileName;
			if (m_lstIconPaths.ContainsKey(fileName))
				return m_lstIconPaths[fileName];
			string result;
			// When no separate icon folder is set, icons are resolved like any app file. Otherwise
			// a translated copy is looked for in a folder with the icon folder's name under the
			// language folder, for example AppPath\es\icons\logo.png for an icon folder
			// AppPath\icons.
			if (CStringUtils.IsEmptyString(m_strAppIconPath) || m_strAppPath.Equals(m_strAppIconPath, StringComparison.OrdinalIgnoreCase))
				result = GetAbsolutePath(FileName, true);
			else if (CStringUtils.IsEmptyString(m_strTranslationPath))
				result = Path.Combine(m_strAppIconPath, fileName);
			else
			{
				string iconFolderName = Path.GetFileName(m_strAppIconPath);
				string translatedPath = Path.Combine(m_strAppPath, m_strTranslationPath);
				translatedPath = Path.Combine(translatedPath, iconFolderName);
				translatedPath = Path.Combine(translatedPath, fileName);
				if (FileExists(translatedPath))
					result = translatedPath;
				else
					result = Path.Combine(m_strAppIconPath, fileName);
			}
			m_lstIconPaths[fileName] = result;
			return result;
		}

		/// <summary>
		/// Not cached. A name missing from the files folder falls back to the icon folder without
		/// checking that it exists there.
		/// </summary>
		public string GetAbsoluteFilesPath(string FileName)
		{
			string fileName = FileName.Replace("/", "\\");
			if (Path.IsPathRooted(fileName))
				return fileName;
			if (CStringUtils.IsEmptyString(m_strFilesPath))
				return Path.Combine(m_strAppPath, fileName);
			string filesPath = Path.Combine(m_strFilesPath, fileName);
			if (FileExists(filesPath))
				return filesPath;
			return Path.Combine(m_strAppIconPath, fileName);
		}

		/// <summary>
		/// For files about to be created: the same mapping as GetAbsoluteFilesPath, but with no
		/// existence check and no icon-folder fallback.
		/// </summary>
		public string CreateAbsoluteFilesPath(string FileName)
		{
			string fileName = FileName.Replace("/", "\\");
			if (Path.IsPathRooted(fileName))
				return fileName;
			if (CStringUtils.IsEmptyString(m_strFilesPath))
				return Path.Combine(m_strAppPath, fileName);
			return Path.Combine(m_strFilesPath, fileName);
		}

		public string GetAbsoluteFontsPath(string FileName)
		{
			// Plain concatenation with forward slashes, not Path.Combine, so InstalledPath and
			// Folder must carry their own separators.
			string fontPath = m_strInstalledPath + m_strAppFolder + "/fonts/" + FileName;
			return fontPath;
		}

		public string GetFontDescription(string FontName)
		{
			return FontName;
		}

		/// <summary>
		/// Blocks the calling thread, polling every 5 ms, until the storage lookup finishes. A
		/// missing file, a faulted task or any exception gives false. ms- names are looked up as
		/// package URIs, and all others by the resolved path.
		/// </summary>
		public bool FileExists(string FileName)
		{
			string absolutePath = GetAbsolutePath(FileName, true);
			try
			{
				Task<StorageFile> fileTask;
				if (FileName.StartsWith("ms-", StringComparison.Ordinal))
					fileTask = StorageFile.GetFileFromApplicationUriAsync(new Uri(FileName)).AsTask();
				else
					fileTask = StorageFile.GetFileFromPathAsync(absolutePath).AsTask();
				while (!fileTask.IsCompleted && !fileTask.IsFaulted && !fileTask.IsCanceled)
					CDalvidexThreadingUtils.Wait(5);
				if (fileTask.IsFaulted)
					return false;
				return fileTask.Result != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public Task<Uri> GetImageUriAsync(string FileName)
		{
			return GetImageUriAsync(FileName, -1);
		}

		public Task<Uri> GetImageUriAsync(string FileName, int timeout)
		{
			// Web addresses go through the image cache, off the calling thread because the
			// download waits; ms- URIs are kept and any other name is resolved as an app file.
			if (FileName.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || FileName.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				return Task.Run(() => ProcessOnlineUrl(FileName, timeout));
			if (FileName.StartsWith("ms-", StringComparison.Ordinal))
				return Task.FromResult(new Uri(FileName));
			return Task.FromResult(new Uri(GetAbsolutePath(FileName, true)));
		}

		#region IDalvidexFileUtils

		/// <summary>
		/// A plain file name with an extension ("logo.png"), as the file searches need.
		/// </summary>
		protected bool IsValidFileName(string FileName)
		{
			// LastIndexOf('.') > 0 requires a dot after the first character, so "a.png" passes
			// while ".png" and "readme" fail.
			return !CStringUtils.IsEmptyString(FileName) && FileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && FileName.LastIndexOf('.') > 0;
		}

		public string AppRootPath
		{
			get { return m_strAppPath; }
		}

		/// <summary>
		/// The folder the app's writable files, its database among them, live in.
		/// </summary>
		public string DatabasePath
		{
			// Falls back to the app folder when no write path was set through InstalledPath.
			get { return CStringUtils.IsEmptyString(m_strAppWritePath) ? m_strAppPath : m_strAppWritePath; }
		}

		/// <summary>
		/// A relative name lives under the write path when the app is installed read-only, and in
		/// the app folder otherwise.
		/// </summary>
		public string GetAbsoluteWritePath(string FileName)
		{
			// Resolves with Translation false, so writes never land in a language folder.
			string fileName = FileName.Replace("/", "\\");
			if (Path.IsPathRooted(fileName))
				return fileName;
			if (!CStringUtils.IsEmptyString(m_strAppWritePath))
				return Path.Combine(m_strAppWritePath, fileName);
			return GetAbsolutePath(fileName, false);
		}

		/// <summary>
		/// The storage calls throw when the file is missing; that exception is not caught here and
		/// reaches the caller.
		/// </summary>
		public async Task<Stream> OpenStreamAsync(string FileName)
		{
			string path = GetAbsolutePath(FileName, true);
			StorageFile file;
			if (path.StartsWith("ms-", StringComparison.Ordinal))
				file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(path));
			else
				file = await StorageFile.GetFileFromPathAsync(path);
			return await file.OpenStreamForReadAsync();
		}

		/// <summary>
		/// The parent folder must already exist. OpenIfExists opens an existing file instead of
		/// replacing it.
		/// </summary>
		public async Task<Stream> OpenStreamForWriteAsync(string FileName)
		{
			string path = GetAbsoluteWritePath(FileName);
			StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path));
			StorageFile file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.OpenIfExists);
			return await file.OpenStreamForWriteAsync();
		}

		/// <summary>
		/// The whole file; FileNotFoundException when it does not exist.
		/// </summary>
		public async Task<byte[]> GetFileContents(string FileName)
		{
			using (Stream input = await OpenStreamAsync(FileName))
			using (MemoryStream data = new MemoryStream())
			{
				await input.CopyToAsync(data);
				return data.ToArray();
			}
		}

		/// <summary>
		/// Trailing separators are trimmed so that "logs\" gives parent AppPath and name "logs".
		/// Only the last level is created, so its parent must already exist.
		/// </summary>
		public async Task CreateDirIfNotExists(string DirName)
		{
			string path = GetAbsoluteWritePath(DirName);
			StorageFolder parent = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path.TrimEnd('\\', '/')));
			await parent.CreateFolderAsync(Path.GetFileName(path.TrimEnd('\\', '/')), CreationCollisionOption.OpenIfExists);
		}

		/// <summary>
		/// A new unique name with the given extension (".jpg"), in the temporary folder when
		/// IncludePath is set.
		/// </summary>
		public string CreateTempFilename(bool IncludePath, string Extension)
		{
			// Format "N" gives 32 hex digits with no hyphens; a null Extension leaves the name
			// without one.
			string name = Guid.NewGuid().ToString("N") + (Extension ?? string.Empty);
			if (IncludePath)
				return Path.Combine(ApplicationData.Current.TemporaryFolder.Path, name);
			return name;
		}

		#endregion

		#region IDalvidexAppController

		public bool IsRunning
		{
			get { return m_app != null; }
		}

		public string AppName
		{
			get { return m_strName; }
		}

		/// <summary>
		/// The absolute path of the app's icon, null when it has none.
		/// </summary>
		public string IconFile
		{
			get { return m_strIcon; }
		}

		public bool DatabasePresent
		{
			get { return m_bDatabasePresent; }
		}

		/// <summary>
		/// Stops the running app so its files can change. False while scripts are running.
		/// </summary>
		public async Task<bool> RequestStop()
		{
			// No runtime means nothing to stop, so this counts as success.
			if (m_app == null)
				return true;
			// Refuses while a node is executing or counted as running, leaving everything
			// untouched.
			if (m_bExecutingNodes || m_nNodesRunning > 0)
				return false;

			Stop();
			StopMaintenanceProcess();
			lock (m_appLocker)
			{
				if (m_app != null)
					m_app.TerminateApp();
				m_app = null;
				m_sysInfo = null;
			}

			// The pages are popped on the UI thread, using whichever dispatcher is available; with
			// neither, the page stack is left as it is.
			CoreDispatcher dispatcher = m_dispatcher ?? AppDispatcher;
			if (dispatcher != null)
			{
				await dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
				{
					while (CurrentPage != null)
						PopScreen();
				});
			}
			return true;
		}

		/// <summary>
		/// Replication stops while an update changes the app; EndUpdateCycle starts it again.
		/// </summary>
		public async Task<bool> StartUpdateCycle()
		{
			// Contains no await, so it completes synchronously once the replicator has been told
			// to stop.
			StopReplicator();
			return true;
		}

		public void StartReplicator()
		{
			CDalvidexReplicationDatabase replica = GetReplicator();
			if (replica == null)
				return;
			// Run followed by Resume; the replicator is found through GetReplicator and may be
			// absent, in which case nothing happens.
			replica.Run();
			replica.Resume();
		}

		public void StopReplicator()
		{
			GetReplicator()?.Stop();
		}

		public void ReplicationCycleEnded(List<string> AffectedTables)
		{
			// Notification nodes for the changed tables run only while an app runtime exists.
			if (m_app != null)
				ExecuteNotificationNodes(AffectedTables);
		}

		public bool IsReplicating()
		{
			CDalvidexReplicationDatabase replica = GetReplicator();
			return replica != null && replica.State == Dalvidex.Tasks.Core.DalvidexTaskState.Running;
		}

		#endregion

		#region IDalvidexLocationSource

		bool IDalvidexLocationSource.IsRunning
		{
			get { return m_geolocator != null; }
		}

		public double Latitude
		{
			// Latitude, Longitude, Altitude, Heading, Speed and Accuracy read 0 until a first
			// position arrives; ValidPosition tells that case apart from a real zero.
			get { return m_lastPosition?.Coordinate.Point.Position.Latitude ?? 0d; }
		}

		public double Longitude
		{
			get { return m_lastPosition?.Coordinate.Point.Position.Longitude ?? 0d; }
		}

		public double Altitude
		{
			get { return m_lastPosition?.Coordinate.Point.Position.Altitude ?? 0d; }
		}

		public double Heading
		{
			get { return m_lastPosition?.Coordinate.Heading ?? 0d; }
		}

		public double Speed
		{
			get { return m_lastPosition?.Coordinate.Speed ?? 0d; }
		}

		public double Accuracy
		{
			get { return m_lastPosition?.Coordinate.Accuracy ?? 0d; }
		}

		public bool ValidPosition
		{
			get { return m_lastPosition != null; }
		}

		public DateTime PositionDateTime
		{
			get { return m_lastPositionTime; }
		}

		/// <summary>
		/// Unsubscribes before dropping the locator so its events stop updating state.
		/// m_lastPosition is kept, so ValidPosition and the coordinates keep reporting the last
		/// fix.
		/// </summary>
		public virtual bool StopGPS()
		{
			if (m_geolocator != null)
			{
				m_geolocator.StatusChanged -= m_geolocator_StatusChanged;
				m_geolocator.PositionChanged -= m_geolocator_PositionChanged;
				m_geolocator = null;
			}
			return true;
		}

		#endregion

		#region IDalvidexObjectFactory

		/// <summary>
		/// The device objects scripts create by class id: "RaspiGpio", "RaspiI2cController" (one
		/// each per app) and "DebugTools"; the file objects "FileManager", "FileSystemObject",
		/// "FileObject", "ExportManager" and the PDF writer "Pdf".
		/// </summary>
		public IRuntimeObject CreateObject(string classid, IScriptRuntime runtime)
		{
			// Reserved objects are checked first, so a second request for RaspiGpio or
			// RaspiI2cController returns the existing instance instead of building another.
			IRuntimeObject obj = GetReservedFactoryObject(classid);
			if (obj != null)
				return obj;

			// Matching is case-insensitive; the class id is still passed to the constructors as it
			// was given. Unknown ids give null.
			switch (CStringUtils.SafeToString(classid).ToLowerInvariant())
			{
				case "raspigpio":
					return m_gpio = new CDalvidexRaspiGpio(runtime, m_dispatcher, classid);
				case "raspii2ccontroller":
					return m_i2c = new CDalvidexRaspiI2cController(runtime, m_dispatcher, classid);
				case "debugtools":
					return new CDalvidexDebugTools(runtime, m_dispatcher, classid) { DeviceId = GetDeviceID() };
				case "filemanager":
					return new Dalvidex.FileObjects.CDalvidexFileManager(runtime, m_dispatcher, classid);
				case "filesystemobject":
					return new Dalvidex.FileObjects.CDalvidexFileSystemObject(runtime, this, m_dispatcher);
				case "fileobject":
					return new Dalvidex.FileObjects.CDalvidexFileObject(runtime, this, m_dispatcher);
				case "exportmanager":
					return new Dalvidex.FileObjects.CDalvidexExportManager(runtime, m_dispatcher, classid);
				case "pdf":
					return new Dalvidex.PdfLibrary.DalvidexPdf(runtime, m_dispatcher, classid);
			}
			return null;
		}

		/// <summary>
		/// The first parameter is the class id.
		/// </summary>
		public IRuntimeObject CreateObjectEx(object[] ConstructorParams)
		{
			if (ConstructorParams == null || ConstructorParams.Length == 0)
				return null;
			// Only the first parameter is used; the object is built in the app's runtime.
			return CreateObject(CStringUtils.SafeToString(ConstructorParams[0]), m_app);
		}

		public IRuntimeObject GetReservedFactoryObject(string ObjectName)
		{
			switch (CStringUtils.SafeToString(ObjectName).ToLowerInvariant())
			{
				case "raspigpio":
					return m_gpio;
				case "raspii2ccontroller":
					return m_i2c;
			}
			return null;
		}

		public void DestroyGpio()
		{
			if (m_gpio != null)
			{
				m_gpio.Dispose();
				m_gpio = null;
			}
			if (m_i2c != null)
			{
				m_i2c.Dispose();
				m_i2c = null;
			}
		}

		#endregion

		#region Preferences

		/// <summary>
		/// Name, icon and description come from the app node of app.xml (app.xne when present),
		/// the app folder naming the app without one; the app's settings are its license.ini.
		/// </summary>
		public async Task LoadPreferences(OnApplicationInitialized InitComplete)
		{
			m_appConfig = m_config;
			m_strName = m_strAppFolder;

			try
			{
				string fileName = FileExists(GetAbsolutePath("app.xne", true)) ? "app.xne" : "app.xml";
				Dalvidex.Xml.XmlDocument doc = new Dalvidex.Xml.XmlDocument();
				if (await doc.Load(GetAbsolutePath(fileName, true), this, m_strXmlFileEncoding))
				{
					Dalvidex.Xml.XmlNode appNode = doc.SelectSingleNode("app");
					if (appNode != null)
					{
						string s = appNode.getAttrValue(Utils.PROP_ATTR_NAME);
						if (!CStringUtils.IsEmptyString(s)) m_strName = s;
						m_strAppDescription = appNode.getAttrValue("description");
						s = appNode.getAttrValue(Utils.PROP_ATTR_ICON);
						if (!CStringUtils.IsEmptyString(s)) m_strIcon = GetAbsoluteIconPath(s);
					}
				}
			}
			catch (Exception e)
			{
				LoggerManager.DebugLog(GetType(), "DalvidexWrtAppBase::LoadPreferences ({0}): {1}", m_strAppFolder, e.Message);
			}

			CheckDatabasePresent();
			InitComplete?.Invoke(this);
		}

		/// <summary>
		/// The app's files may be translated: a folder named after the user's language (es-ES,
		/// or es) inside the app folder holds the translated copies.
		/// </summary>
		protected void GetTranslationPath()
		{
			// Languages are tried in the user's preference order, each as given and then as its
			// part before the first '-' ("es-ES", then "es"). The first existing folder wins; with
			// none, the translation path stays empty.
			foreach (string language in Windows.Globalization.ApplicationLanguages.Languages)
			{
				string[] candidates = { language, language.Split('-')[0] };
				foreach (string candidate in candidates)
				{
					if (Directory.Exists(Path.Combine(m_strAppPath, candidate)))
					{
						m_strTranslationPath = candidate;
						return;
					}
				}
			}
		}

		#endregion

		#region Pages and messages

		/// <summary>
		/// Options are the script MsgBox ones (0 OK, 1 OK/Cancel, 3 Yes/No/Cancel, 4 Yes/No); the
		/// result is the button pressed (1 OK, 2 Cancel, 6 Yes, 7 No).
		/// </summary>
		public async Task<int> LaunchMessageBox(string Message, string Title, int Options = 0)
		{
			MessageBoxButton buttons;
			// Only the low four bits choose the buttons, so higher flags are ignored (0x21 gives
			// OKCancel); 2 and any other value give a plain OK box.
			switch (Options & 0x0F)
			{
				case 1: buttons = MessageBoxButton.OKCancel; break;
				case 3: buttons = MessageBoxButton.YesNoCancel; break;
				case 4: buttons = MessageBoxButton.YesNo; break;
				default: buttons = MessageBoxButton.OK; break;
			}
			return (int)await MessageBox.ShowAsync(Message, Title, buttons);
		}

		public async void ShowMessageBox(string Message, string Caption, MessageBoxButton Buttons, Action<MessageBoxResult> Result)
		{
			MessageBoxResult result = MessageBoxResult.None;
			try
			{
				result = await MessageBox.ShowAsync(Message, Caption, Buttons);
			}
			finally
			{
				Result?.Invoke(result);
			}
		}

		/// <summary>
		/// An error code with its description: the description's actions run ("##...##" commands)
		/// or show. True when an edit window was left.
		/// </summary>
		public bool ProcessExecutionResults(CDalvidexUiXamlControl Control, int ErrorCode, string ErrorDescription, Page SenderPage = null)
		{
			// A zero code or an empty description does nothing and reports that no edit window was
			// left.
			if (ErrorCode == 0 || CStringUtils.IsEmptyString(ErrorDescription))
				return false;
			return ProcessMacros(ErrorDescription, SenderPage ?? CurrentPage);
		}

		public bool ProcessExecutionResults(int ErrorCode, string ErrorDescription, Page SenderPage)
		{
			return ProcessExecutionResults(null, ErrorCode, ErrorDescription, SenderPage);
		}

		/// <summary>
		/// Runs the object's node; a script failure goes through ProcessExecutionResults.
		/// </summary>
		public bool ExecuteNodeForObject(CDalvidexDataObject Host, string NodeName, object[] Arguments = null, Page SenderPage = null)
		{
			if (Host == null || CStringUtils.IsEmptyString(NodeName))
				return false;

			// The counter covers the whole node run so RequestStop refuses while it is in
			// progress; finally undoes it even when another exception escapes.
			Interlocked.Increment(ref m_nNodesRunning);
			try
			{
				return Host.ExecuteNode(NodeName, Arguments);
			}
			catch (CDalvidexFailException e)
			{
				ProcessExecutionResults(null, e.Code, e.Message, SenderPage);
				// Clears the error state on the runtime after the failure has been handled.
				m_app?.ClearError();
				return false;
			}
			finally
			{
				Interlocked.Decrement(ref m_nNodesRunning);
			}
		}

		/// <summary>
		/// Runs the node on the calling thread and waits for it, as ExecuteNodeForObject does.
		/// </summary>
		public bool ExecuteNodeForObjectSync(CDalvidexDataObject Host, string NodeName, object[] Arguments = null, Page SenderPage = null)
		{
			return ExecuteNodeForObject(Host, NodeName, Arguments, SenderPage);
		}

		/// <summary>
		/// An event bound on a page runs its script in the app's runtime, off the UI thread.
		/// </summary>
		public Task ExecuteBinding(Dalvidex.Runtime.Scripting.CDalvidexEventBinding Binding, Dalvidex.Runtime.Scripting.CDalvidexEventArgsBase Args)
		{
			return Task.Run(() => m_app?.ExecuteBinding(Binding, Args));
		}

		/// <summary>
		/// A script's delayed action: the node runs on the object it was scheduled for.
		/// </summary>
		public void ExecuteActionAfterDelay(CDalvidexDataObject Host, string NodeName)
		{
			ExecuteNodeForObject(Host, NodeName);
		}

		/// <summary>
		/// Keeps a temporary file (a camera capture) among the app's files, under a new unique
		/// name; returns that name.
		/// </summary>
		public async Task<string> SaveTempFile(StorageFile File)
		{
			StorageFolder files = await StorageFolder.GetFolderFromPathAsync(m_strFilesPath);
			// The copy is made in the files folder; GenerateUniqueName picks a new name when
			// File.Name is taken, and the original file is left where it was.
			StorageFile saved = await File.CopyAsync(files, File.Name, NameCollisionOption.GenerateUniqueName);
			return saved.Name;
		}

		/// <summary>
		/// A message box defined as a data object: its edit page inside a dialog.
		/// </summary>
		protected ContentDialog CreateMessageBoxColl(CDalvidexDataObject MessageObject)
		{
			PriraDex.Dalvidex.Ui.Common.CDalvidexContentDialog dialog = new PriraDex.Dalvidex.Ui.Common.CDalvidexContentDialog();
			CDalvidexEditPage page = CreateEditPage(MessageObject.OwnerCollection, MessageObject, false);
			// With no edit page the dialog is returned empty.
			if (page != null)
			{
				page.CreateControls(null, null);
				dialog.Content = page;
			}
			return dialog;
		}

		/// <summary>
		/// Shows the message object's dialog; Result gets the button that closed it (primary OK,
		/// secondary Cancel).
		/// </summary>
		public async void ShowMessageDialog(CDalvidexDataObject MessageObject, Action<MessageResult> Result)
		{
			ContentDialog dialog = CreateMessageBoxColl(MessageObject);
			messageBoxResult = dialog;
			ContentDialogResult pressed = ContentDialogResult.None;
			try
			{
				// While it shows, messageBoxResult holds the dialog so CloseDialog can hide it; a
				// dialog closed that way reports None.
				pressed = await dialog.ShowAsync();
			}
			finally
			{
				messageBoxResult = null;
				MessageResultType button = pressed == ContentDialogResult.Primary ? MessageResultType.OK
					: pressed == ContentDialogResult.Secondary ? MessageResultType.Cancel : MessageResultType.None;
				Result?.Invoke(new MessageResult(button));
			}
		}

		/// <summary>
		/// Opens a drawer group of the current edit page in a flyout over Canvas (a new one when
		/// null); Closed runs when the drawer closes.
		/// </summary>
		public void ShowGroupDrawer(Canvas Canvas, string GroupId, Action<MessageResult> Closed)
		{
			Flyout flyout = new Flyout();
			Canvas canvas = Canvas ?? new Canvas();
			flyout.Content = canvas;
			flyout.Closed += (s, e) =>
			{
				// Only clears m_drawer when it still refers to this flyout, so closing an older
				// drawer does not forget a newer one.
				if (m_drawer == flyout) m_drawer = null;
				Closed?.Invoke(new MessageResult(MessageResultType.None));
			};
			m_drawer = flyout;
			ShowGroup(GroupId, canvas, flyout);
		}

		/// <summary>
		/// A drawer group opens, or closes when it is open.
		/// </summary>
		public void Toggle(string GroupId)
		{
			// When a drawer is open GroupId is ignored; hiding raises Closed, which clears
			// m_drawer for the next call.
			if (m_drawer != null)
				m_drawer.Hide();
			else
				ShowGroupDrawer(null, GroupId, null);
		}

		/// <summary>
		/// Opens one of the app's files with the program the system has for it.
		/// </summary>
		public async Task<object> OpenFile(string File)
		{
			StorageFile file = await StorageFile.GetFileFromPathAsync(GetAbsoluteFilesPath(File));
			return await Windows.System.Launcher.LaunchFileAsync(file);
		}

		/// <summary>
		/// Closes the message dialog that is showing, if any.
		/// </summary>
		public void CloseDialog()
		{
			messageBoxResult?.Hide();
		}

		/// <summary>
		/// The logon page when ClassName names it; otherwise a page class of this library built
		/// for this app.
		/// </summary>
		protected virtual Page CreateUserPage(string ClassName, CDalvidexDataCollection Coll)
		{
			// The name must be a full type name from this assembly; throwOnError makes an unknown
			// name throw. Edit-page types need a collection. Any other type needs a constructor
			// that takes this app.
			Type type = typeof(CDalvidexWrtAppBase).Assembly.GetType(ClassName, true);
			if (type == typeof(CDalvidexLogonPage))
				return new CDalvidexLogonPage(GetLastUserForLicense(m_strLicense)) { OnClickedLogon = OnClickedLogon, OnLogonDismissed = LogonDismissed };
			if (typeof(CDalvidexEditPage).IsAssignableFrom(type) && Coll != null)
				return CreateEditPage(Coll, null, true);
			return (Page)Activator.CreateInstance(type, this);
		}

		/// <summary>
		/// A list row was picked: its object opens in an edit page.
		/// </summary>
		protected virtual void EditItem(IDalvidexDataHolderCollection Collection, Object IndexOrKey)
		{
			// An int selects by position; any other value is turned into a string key.
			IDalvidexDataHolder item = (IndexOrKey is int) ? Collection[(int)IndexOrKey] : Collection[CStringUtils.SafeToString(IndexOrKey)];
			CDalvidexDataObject obj = item as CDalvidexDataObject;
			if (obj == null)
				return;

			CDalvidexEditPage page = CreateEditPage(obj.OwnerCollection, obj, false);
			if (page != null)
			{
				// The page is pushed before its controls are created.
				PushScreen(page);
				page.CreateControls(null, null);
			}
		}

		protected virtual void OnHardwareButtonsBackPressed(object sender, Windows.Phone.UI.Input.BackPressedEventArgs e)
		{
			// Marking the press handled keeps the system from leaving the app when an edit window
			// was closed instead.
			e.Handled = ExitCurrentEditWindow();
		}

		public CDalvidexEditViewPageBase GetViewPageForObject(CDalvidexDataObject Object)
		{
			return GetEditWindows(Object).FirstOrDefault() as CDalvidexEditViewPageBase;
		}

		public object GetEditWindow(CDalvidexDataObject Object)
		{
			return GetEditWindows(Object).FirstOrDefault();
		}

		/// <summary>
		/// The app's pages that edit Object, the top one first.
		/// </summary>
		public object[] GetEditWindows(CDalvidexDataObject Object)
		{
			return m_pages.OfType<IDalvidexEditViewPage>().Where(p => p.EditObject == Object).Cast<object>().ToArray();
		}

		public Task RefreshContentRow(string ContentName, int Index)
		{
			// Runs on the UI thread. It does nothing unless the top page is an edit view whose
			// current page has a content control with that name. RefreshContentSelectedRow passes
			// index -1.
			return m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
			{
				CDalvidexEditViewPageBase page = CurrentPage as CDalvidexEditViewPageBase;
				CDalvidexContentControl content = page?.CurrentPage?.GetControl(ContentName) as CDalvidexContentControl;
				content?.refreshContentRow(Index);
			}).AsTask();
		}

		public Task RefreshContentSelectedRow(string ContentName)
		{
			return RefreshContentRow(ContentName, -1);
		}

		public async Task DrawMapRoute(string ContentName, double LatitudeTarget, double LongitudeTarget, double LatitudeOrigin, double LongitudeOrigin)
		{
			// Coordinates are formatted with the invariant culture so the decimal separator is
			// always a point.
			CultureInfo inv = CultureInfo.InvariantCulture;
			// RunAsync takes a void handler, so the awaited task ends once the lambda reaches its
			// first await, before the route has been drawn.
			await m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
			{
				CDalvidexEditViewPageBase page = CurrentPage as CDalvidexEditViewPageBase;
				CDalvidexContentControl content = page?.CurrentPage?.GetControl(ContentName) as CDalvidexContentControl;
				CDalvidexMapsPageBase map = content?.ContentVisualChild as CDalvidexMapsPageBase;
				if (map != null)
					await map.DrawMapRouteAsync(LatitudeTarget.ToString(inv), LongitudeTarget.ToString(inv), LatitudeOrigin.ToString(inv), LongitudeOrigin.ToString(inv));
			});
		}

		public async void MakePhoneCall(string Number)
		{
			// The number is appended to "tel:" exactly as given.
			await Windows.System.Launcher.LaunchUriAsync(new Uri("tel:" + Number));
		}

		#endregion

		#region Wait dialog, sound and share

		public Task ShowWaitDialog(string Message = null)
		{
			return ShowProgress(Message);
		}

		public Task HideWaitDialog()
		{
			return HideProgress();
		}

		public async Task UpdateWaitDialogMessage(string Message, int Value)
		{
			// The message is set before the value, each step awaited in turn.
			await SetProgressMessage(Message);
			await SetProgressValue(Value);
		}

		/// <summary>
		/// Plays a sound file of the app, vibrating when asked.
		/// </summary>
		public void Speak(string FileName, bool Vibrate, int RepeatCount, bool ContinuePlaying)
		{
			PlaySound(FileName, Vibrate, RepeatCount, ContinuePlaying);
		}

		/// <summary>
		/// Percent 0-100 of full volume.
		/// </summary>
		public Task PlaySoundVolumen(int Percent)
		{
			return m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
			{
				if (m_soundmanager != null)
					m_soundmanager.Volume = Percent / 100.0;
			}).AsTask();
		}

		/// <summary>
		/// What the next share carries, read by the share request handler.
		/// </summary>
		public Dictionary<string, object> ShareOps { get; } = new Dictionary<string, object>();

		public string ShareCaption { get; set; }

		/// <summary>
		/// Fills the share data (empty values are left out) and opens the system share UI.
		/// </summary>
		public void ShareData(string Caption, string Image, string Text, string Description, string Format, string Url)
		{
			// Values from the previous share are cleared first. The image name is resolved through
			// GetAbsoluteFilesPath, and the caption is also kept in ShareCaption.
			ShareOps.Clear();
			AddShareOp("Caption", Caption);
			AddShareOp("Image", Image == null ? null : GetAbsoluteFilesPath(Image));
			AddShareOp("Texto", Text);
			AddShareOp("Description", Description);
			AddShareOp("Format", Format);
			AddShareOp("Url", Url);
			ShareCaption = Caption;
			Windows.ApplicationModel.DataTransfer.DataTransferManager.ShowShareUI();
		}

		private void AddShareOp(string Key, string Value)
		{
			if (!CStringUtils.IsEmptyString(Value))
				ShareOps[Key] = Value;
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Stop disposes the GPIO object; DestroyGpio then disposes the I2C controller as
				// well.
				Stop();
				DestroyGpio();
			}
		}

		#endregion

		private Uri ProcessOnlineUrl(string fileName, int timeout)
		{
			// Without an image cache the web address itself is returned; otherwise the cache gets
			// the timeout, which the one-argument overload passes as -1.
			if (m_imageCache == null)
				return new Uri(fileName, UriKind.Absolute);
			return m_imageCache.GetImageUrl(fileName, timeout);
		}
	}
}
