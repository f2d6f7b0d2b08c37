/*
 * Supplies the Windows-specific parts that the base framework relies on: copying text to the
 * clipboard, creating the update task and application objects, and working out the framework
 * version string. The constructor hands the container to the base class and then reads static
 * fields of three CSS control classes. The version is taken from the Version token in this type's
 * assembly-qualified name.
 */
using System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Printing;
using Dalvidex.Css;
using Dalvidex.Ui.Common;
using Dalvidex.Update.Common;
using Dalvidex.Update.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Core
{
    public class CDalvidexWrtFramework : CDalvidexWrtFrameworkBase
    {
        #region Constructors

        public CDalvidexWrtFramework(Interfaces.IDalvidexAppContainer Container)
            : base(Container)
        {
            Initialize();
        }
        
        #endregion
        
        #region Private Methods

        /// <summary>
        /// Reading a static field makes the runtime run that class's static initialization, so
        /// these three reads set up the static state of each control type when the framework is
        /// built.
        /// </summary>
        private void Initialize()
        {
            // Implement the Workers
            // This are public variables so the Compile should not 
            // optimize it away
            var wrk = CDalvidexCssTextBox.s_t;
            wrk = CDalvidexCssFrame.s_t;
            wrk = CDalvidexCssButton.s_t;
        }

        #endregion

        #region Public Methods

        public override void CopyToClipboard(string TextData)
        {
            DataPackage data = new DataPackage();
            // The clipboard is cleared first, and the new package holding only the plain text is
            // then set as its content.
            Windows.ApplicationModel.DataTransfer.Clipboard.Clear();

            data.SetText(TextData);

            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        }

        protected override CDalvidexUpdateTaskBase CreateUpdater()
        {
            // The update task is built from the device ID returned by GetDeviceID and the
            // container passed to the constructor.
            return new CDalvidexUpdateTask(GetDeviceID(), m_container);
        }
        
        protected override CDalvidexWrtAppBase CreateApplication(string AppPath, CDalvidexWrtFrameworkBase Framework, string DbLicense)
        {
            return new CDalvidexWrtApplication(AppPath, Framework, DbLicense);
        }

        protected override CDalvidexWrtAppBase CreateApplication(string AppPath, CDalvidexWrtFrameworkBase Framework, CDalvidexIniFileHandler ConfigFile)
        {
            return new CDalvidexWrtApplication(AppPath, Framework, ConfigFile);
        }

        protected override void GenerateFrameworkVersionString()
        {
            string strAssembly = GetType().AssemblyQualifiedName;
            System.Text.RegularExpressions.Regex areg = new System.Text.RegularExpressions.Regex(@"Version=(?<version>[0-9.]*)");

            System.Text.RegularExpressions.Match m = areg.Match(strAssembly);

            // "Unknown" is stored first and is kept when the name has no Version token.
            m_strFrameworkVersion = "Unknown";

            if (m.Success)
            {
                m_strFrameworkVersion = m.Groups["version"].Value;
            }
        }
        #endregion
    }
}
