/*
 * Sets up a framework that runs one application bundled in the package. Initialize clears the
 * application list, finds the Assets\Application folder in the installed package and installs it.
 * It then reads license.ini from the Application folder under local app data into an INI handler.
 * From that handler it builds one application, registers it in the list, loads its preferences
 * with the caller's callback and makes it the default. If the bundled folder is missing, the base
 * Initialize takes over; otherwise any failure is logged and InitializeComplete is invoked here.
 */
using System;
using System.IO;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.UI.Xaml.Controls;
using Dalvidex.Ui.Common;
using Dalvidex.Update.Common;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Core
{
    public class CDalvidexWrtSingleAppFramework : CDalvidexWrtFramework
    {
        #region Constructors

        public CDalvidexWrtSingleAppFramework(Interfaces.IDalvidexAppContainer Container)
            : base(Container)
        {

        }

        #endregion
        
        #region Public Properies

        public override bool IsSingleApplication => true;

        #endregion
        
        #region Public Methods

        public override async void Initialize(OnApplicationInitialized InitComplete, OnFrameworkInitializeCompleted InitializeComplete)
        {
            // The list is cleared first, so a repeated call does not keep applications from an
            // earlier run.
            m_lstApplications.Clear();

            StorageFolder sLocation = null;

            try
            {
                sLocation = await Package.Current.InstalledLocation
                    .GetFolderAsync("Assets\\Application");
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexWrtSingleAppFramework::Initialize failed. No Assets/Application folder in bundle. {0}", e.Message);
                // With no bundled folder, the base class runs its own initialization with both
                // callbacks. This method then returns without invoking InitializeComplete itself.
                base.Initialize(InitComplete, InitializeComplete);
                return;
            }

            StorageFolder location = sLocation;

            try
            {
                // After installing, every file read below comes from the Application folder under
                // the local data folder, not from the package.
                await InstallApplication(sLocation, new ProgressBar());

                StorageFolder appFolder = await ApplicationData.Current.LocalFolder.GetFolderAsync("Application");
                StorageFolder sdf = appFolder;

                StorageFile file = await sdf.GetFileAsync("license.ini");
                StorageFile iFile = file;
                // The handler is created with null. Its FileUtils is set to the new application
                // further down if it is still null at that point.
                CDalvidexIniFileHandler cIni = new CDalvidexIniFileHandler(null);
                CDalvidexIniFileHandler cufSa = cIni;

                string strpath = iFile.Name;
                System.IO.Stream sInput = await iFile.OpenStreamForReadAsync();

                bool bLoadedFile = await cufSa.LoadFile(strpath, new System.IO.StreamReader(sInput));
                
                // A failed load becomes an exception, so the outer catch logs it and no
                // application is created or registered.
                if (!bLoadedFile)
                {
                    cufSa = null;
                    strpath = null;
                    sInput = null;

                    throw new Exception("DalvidexWrtSingleAppFramework::Initialize failed. Cannot load license.ini");
                }

                string strDbLicense = cIni.GetValue("Database");

                if (CStringUtils.IsEmptyString(strDbLicense))
                {
                    LoggerManager.DebugLog(GetType(), "Application license.ini lacks 'Database'");
                    strDbLicense = "00000000";
                    // The app reads its database licence from the file's settings.
                    cIni.SetValue("Database", strDbLicense);
                }

                CDalvidexWrtApplication app = new CDalvidexWrtApplication(sdf.Path, this, cIni);

                if (cIni.FileUtils == null)
                {
                    cIni.FileUtils = app;
                }

                app.Folder = sdf.Name;
                app.InstalledPath = sdf.Path;
                // The dispatcher comes from the current thread's CoreWindow. This must therefore
                // run on a UI thread; elsewhere the call fails and the error is logged by the
                // catch.
                app.AppDispatcher = Windows.UI.Core.CoreWindow.GetForCurrentThread().Dispatcher;

                lock (m_lstApplications)
                {
                    m_lstApplications.Add(app);
                }

                // Preferences load with the InitComplete callback passed through. The app is made
                // the default only after that call returns.
                app.LoadPreferences(InitComplete);
                m_defaultApp = app;

                string strLicense = cIni.GetValue("License");

                sdf = null;
                iFile = null;
                cIni = null;
                strpath = null;
                app = null;
                strLicense = null;
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "Initialize() Error: {0}", e.Message);
            }

            // This is reached after success and after any failure in the second try block, so on
            // these paths the caller always gets InitializeComplete.
            InitializeComplete?.Invoke();
        }

        #endregion
    }
}
