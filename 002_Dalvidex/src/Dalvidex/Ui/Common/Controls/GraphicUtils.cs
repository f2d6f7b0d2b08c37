using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common.Controls
{
    /// <summary>
    /// Image files that ship with the package.
    /// </summary>
    public static class GraphicUtils
    {
        /// <summary>
        /// Opens a packaged image ("ms-appx:///...") for reading; null when it cannot be opened.
        /// </summary>
        public static async Task<IRandomAccessStream> OpenLocalImageStreamAsync(string Uri)
        {
            try
            {
                StorageFile file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(Uri, UriKind.Absolute));
                return await file.OpenReadAsync();
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(typeof(GraphicUtils), "GraphicUtils::OpenLocalImageStreamAsync({0}) failed: {1}", Uri, ex.Message);
                return null;
            }
        }
    }
}
