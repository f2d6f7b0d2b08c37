using System;
using Windows.UI.Xaml.Media.Imaging;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Binds a picture or image field of a list row: the field holds a file name of the app's
    /// files folder, shown at the size the field's list style gives.
    /// </summary>
    public class CListViewImageBinder : CListViewEditControlBinder
    {
        public CListViewImageBinder(CDalvidexWrtAppBase UiApp, CDalvidexPropData PropData, CDalvidexUiAttrBinder Owner)
            : base(UiApp, PropData, Owner)
        {
        }

        public override object BindAttribute(string AttrName)
        {
            switch (AttrName)
            {
                case "ImageSource":
                    return GetImageSource();
                default:
                    return base.BindAttribute(AttrName);
            }
        }

        /// <summary>
        /// An empty field shows no image. A name that is not an absolute URI is a file of the
        /// app's files folder.
        /// </summary>
        private BitmapImage GetImageSource()
        {
            string strFile = m_owner.Owner.GetRawStringField(m_strFieldName);
            if (CStringUtils.IsEmptyString(strFile))
                return null;

            try
            {
                if (!Uri.IsWellFormedUriString(strFile, UriKind.Absolute) && m_owner.Owner.FileUtils != null)
                    strFile = m_owner.Owner.FileUtils.GetAbsoluteFilesPath(strFile);
                return new BitmapImage(new Uri(strFile, UriKind.Absolute));
            }
            catch (Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "ListViewImageBinder::GetImageSource({0}) error: {1}", strFile, ex.Message);
                return null;
            }
        }
    }
}
