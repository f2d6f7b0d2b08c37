/*
 * Main window code-behind that builds its XAML components, supplies no framework, leaves property
 * remapping empty and reports a version read from its own type's assembly-qualified name.
 */
using System;
using System.Text.RegularExpressions;
using Windows.UI.Core;
using Dalvidex.Ui.Common;

namespace Dalvidex.Ui.Core
{
    /// <inheritdoc cref="CDalvidexAppContainerBase" />
    public partial class RegularMainWindow
    {
        public RegularMainWindow()
        {
            InitializeComponent();
        }

        protected override CDalvidexWrtFrameworkBase CreateFramework()
        {
            // Returning null means this window provides no framework instance of its own.
            return null;
        }

        protected override void RemapProperties()
        {
        }
        
        /// <summary>
        /// Returns the digits and dots after "Version=" in the assembly-qualified name, or
        /// "Unknown" if no such token is found.
        /// </summary>
        protected override string GetFrameworkVersion()
        {
            string strAssembly = GetType().AssemblyQualifiedName;
            Regex areg = new Regex(@"Version=(?<version>[0-9.]*)");

            Match m = areg.Match(strAssembly);

            string strVersion = "Unknown";

            if (m.Success)
            {
                strVersion = m.Groups["version"].Value;
            }

            return strVersion;
        }
    }
}
