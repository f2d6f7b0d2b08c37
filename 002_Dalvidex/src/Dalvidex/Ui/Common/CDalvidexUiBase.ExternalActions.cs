/*
 * Hands work from the UI base class to the platform: composing mail, filling share requests,
 * opening links or files, and saving a rendered frame as an image. Each method either runs its
 * platform calls on the UI dispatcher or is invoked by the platform itself. Share content is
 * looked up per DataTransferManager in m_lstShareData and removed once used. Failures are caught
 * and written to the debug log, so callers see no exceptions.
 */
namespace Dalvidex.Ui.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;
    using Windows.System;
    using Windows.UI;
    using Windows.UI.Core;
    using Windows.UI.Popups;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Media;
    using Windows.UI.Xaml.Media.Imaging;
    using Windows.UI.Xaml.Navigation;
    using Windows.ApplicationModel.DataTransfer;
    using Windows.Graphics.Imaging;
    using ParserLib;
    using Dalvidex.Runtime.Core;
    using Dalvidex.DalvidexUtils;

    public abstract partial class CDalvidexUiBase : IRuntimeObject, IDisposable
    {
        #region Protected Members
        /// <summary>
        /// Async void, so callers cannot await completion or observe failure. The subject is always
        /// present, while to, cc and body are appended only when non-empty. Only the body is passed
        /// through CStringUtils.EscapeString.
        /// </summary>
        protected async void SendMail(string Address, string CcAddress, string Subject, string Body)
        {
            try
            {
                string strMailTo = "mailto:?subject=" + Subject;
                if (!CStringUtils.IsEmptyString(Address))
                    strMailTo += "&to=" + Address;

                if (!CStringUtils.IsEmptyString(CcAddress))
                    strMailTo += "&cc=" + CcAddress;

                if (!CStringUtils.IsEmptyString(Body))
                    strMailTo += "&body=" + CStringUtils.EscapeString(Body);

                // A string that does not form a valid URI throws here and is logged by the catch
                // below.
                Uri mailto = new Uri(strMailTo);
                // The mail app is launched from the UI dispatcher, and a failure comes back here.
                await m_dispatcher.RunOnMainUiThreadAsync(async () => {
                    return await m_uiapp.LaunchUriWrapperAsync(mailto);
                });
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(this.GetType(), "DalvidexUserInterface::SendMail failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Handles a share request by filling its data package from the entry stored for this
        /// sender.
        /// </summary>
        protected async void DataRequested(Windows.ApplicationModel.DataTransfer.DataTransferManager sender, Windows.ApplicationModel.DataTransfer.DataRequestedEventArgs args)
        {
            // The deferral keeps the request open across the awaits below until Complete is
            // called.
            var deferral = args.Request.GetDeferral();

            var requestData = args.Request.Data;
            var shareData = m_lstShareData[sender];

            requestData.Properties.Title = shareData.ShareCaption;
            requestData.Properties.Description = shareData.ShareDescription;

            string dataFormat = shareData.DataFormat;

            // An empty format, "text" or "T" (compared ordinally, so case matters) shares plain
            // text; any other value shares ShareText as HTML.
            if (CStringUtils.IsEmptyString(dataFormat) || (CStringUtils.CompareStrings(dataFormat, "text", StringComparison.Ordinal) == 0) || (CStringUtils.CompareStrings(dataFormat, "T", StringComparison.Ordinal) == 0))
            {
                requestData.SetText(shareData.ShareText);
            }
            else
            {
                requestData.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(shareData.ShareText));
            }

            if (!CStringUtils.IsEmptyString(shareData.ShareUrl))
            {
                // A malformed URL only drops the web link; the rest of the package is still
                // filled.
                try
                {
                    requestData.SetWebLink(new Uri(shareData.ShareUrl));
                }
                catch (Exception ex)
                {
                    LoggerManager.DebugLog(this.GetType(), "DalvidexUserInterface::DataRequested failed: {0} ({1})", ex.Message, shareData.ShareUrl);
                }
            }

            if (!CStringUtils.IsEmptyString(shareData.ShareImageFilename))
            {
                try
                {
                    // The stored file name is resolved against the app files path, but the bare
                    // name is still used below as the resource key and img src.
                    string fullPath = m_uiapp.DalvidexApp.GetAbsoluteFilesPath(shareData.ShareImageFilename);
                    StorageFile file = await StorageFile.GetFileFromPathAsync(fullPath);

                    // The key matches the img src in the HTML below, so a target reading the HTML
                    // can resolve the image from the resource map.
                    requestData.ResourceMap[shareData.ShareImageFilename] = RandomAccessStreamReference.CreateFromFile(file);

                    // This replaces any HTML set earlier with one that embeds the image after the
                    // share text.
                    requestData.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(string.Format("<p>{0}: <img src='{1}'>.</p>", shareData.ShareText, shareData.ShareImageFilename)));

                    List<IStorageItem> imageItems = new List<IStorageItem>();
                    imageItems.Add(file);
                    requestData.SetStorageItems(imageItems);

                    // The same file is offered as storage item, thumbnail and bitmap, so targets
                    // accepting any of these formats receive the image.
                    requestData.Properties.Thumbnail = RandomAccessStreamReference.CreateFromFile(file);

                    requestData.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
                }
                catch(Exception ex)
                {
                    LoggerManager.DebugLog(this.GetType(), "DalvidexUserInterface::DataRequested() failed: {0}", ex.Message);
                }
            }

            // The entry is used once; a later request from the same sender needs new share data.
            m_lstShareData.Remove(sender);

            deferral.Complete();
        }

        /// <summary>
        /// Returns a boxed bool. True means the dispatcher call finished without an exception; the
        /// launcher results are not inspected.
        /// </summary>
        protected async Task<object> OpenUrl(string Url)
        {
            bool bRetval = false;

            try
            {
                await m_dispatcher.RunOnMainUiThreadAsync(async () =>
                {
                    // Only a well-formed absolute URI is launched directly; anything else is
                    // treated as a path relative to the app files folder and opened with its
                    // default app.
                    if (Uri.IsWellFormedUriString(Url, UriKind.Absolute))
                    {
                        await m_uiapp.LaunchUriWrapperAsync(new Uri(Url, UriKind.Absolute));
                    }
                    else
                    {
                        string fullPath = m_uiapp.GetAbsoluteFilesPath(Url);
                        StorageFile file = await StorageFile.GetFileFromPathAsync(fullPath);

                        await Launcher.LaunchFileAsync(file);
                    }
                    return true;
                });

                bRetval = true;
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(this.GetType(), "DalvidexUserInterface::OpenUrl failed: {0}", ex.Message);
            }

            return (bRetval);
        }

        /// <summary>
        /// Dispatches without waiting; the caller blocks on evt instead. Nothing is saved unless
        /// the current page is an edit view page and the frame is found.
        /// </summary>
        protected void SaveImageToObject(string PropName, string Frame, ManualResetEvent evt)
        {
            m_dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                // The event is set in finally, so a failed render or file write still releases
                // a waiting caller.
                try
                {
                    if (m_uiapp.CurrentPage is IDalvidexEditViewPage)
                    {
                        var evp = m_uiapp.CurrentPage as CDalvidexEditViewPageBase;

                        var f = evp.FindFrameByName(Frame);

                        if (f != null)
                        {
                            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap();

                            // Renders the named frame to capture its current visual content as
                            // pixels.
                            await renderTargetBitmap.RenderAsync(f);

                            var pPixels = await renderTargetBitmap.GetPixelsAsync();

                            var image = m_uiapp.DalvidexApp.FilesPath;
                            var imgFolder = await StorageFolder.GetFolderFromPathAsync(image);
                            // If GenerateRowId returns 42, the file is 42.JPG in the files folder.
                            // CreateFileAsync with no collision option fails if that name exists,
                            // and finally still sets evt.
                            string strName = evp.EditObject.OwnerCollection.GenerateRowId() + ".JPG";
                            var imgFile = await imgFolder.CreateFileAsync(strName);

                            using (var stream = await imgFile.OpenAsync(FileAccessMode.ReadWrite))
                            {
                                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream);

                                // The render pixels are BGRA8; alpha is ignored because JPEG has
                                // no transparency, and 72 DPI is written on both axes.
                                m_uiapp.SetEncoderPixelData(encoder, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)renderTargetBitmap.PixelWidth, (uint)renderTargetBitmap.PixelHeight, 72, 72, pPixels);
                                await encoder.FlushAsync();
                            }

                            await Task.Run(() =>
                            {
                                // Only the file name is stored in the property, not the full path.
                                // The assignment runs on a thread-pool thread.
                                evp.EditObject[PropName] = strName;
                            });
                        }
                    }
                }
                finally
                {
                    evt.Set();
                }
            });
        }
        #endregion
    }
}
