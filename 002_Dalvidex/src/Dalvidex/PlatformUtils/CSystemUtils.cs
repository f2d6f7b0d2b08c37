using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.System.Profile;

namespace Dalvidex.PlatformUtils
{
    /// <summary>
    /// What the device reports about itself: processor, Windows version, maker, model and family.
    /// </summary>
    public static class CSystemUtils
    {
        [DllImport("kernel32.dll")]
        private static extern void GetNativeSystemInfo(ref _SYSTEM_INFO lpSystemInfo);

        public static ProcessorArchitecture GetProcessorArchitecture()
        {
            _SYSTEM_INFO info = new _SYSTEM_INFO();
            GetNativeSystemInfo(ref info);
            return (ProcessorArchitecture)info.wProcessorArchitecture;
        }

        /// <summary>
        /// The device family version as "major.minor.build.revision", e.g. "10.0.19045.3803".
        /// </summary>
        public static Task<string> GetWindowsVersionAsync()
        {
            ulong v = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
            return Task.FromResult(string.Format("{0}.{1}.{2}.{3}", v >> 48, (v >> 32) & 0xFFFF, (v >> 16) & 0xFFFF, v & 0xFFFF));
        }

        public static Task<string> GetDeviceManufacturerAsync()
        {
            return Task.FromResult(new EasClientDeviceInformation().SystemManufacturer);
        }

        public static Task<string> GetDeviceModelAsync()
        {
            return Task.FromResult(new EasClientDeviceInformation().SystemProductName);
        }

        /// <summary>
        /// The device family, e.g. "Windows.Desktop" or "Windows.Mobile".
        /// </summary>
        public static Task<string> GetDeviceCategoryAsync()
        {
            return Task.FromResult(AnalyticsInfo.VersionInfo.DeviceFamily);
        }
    }
}
