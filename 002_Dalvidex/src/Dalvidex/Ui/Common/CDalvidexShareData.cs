/*
 * Holds six optional strings for content to share: text, URL, caption, image file name, data
 * format and description.
 */
namespace Dalvidex.Ui.Common
{
    public class CDalvidexShareData
    {
        public string? ShareText { get; set; }
        public string? ShareUrl { get; set; }
        public string? ShareCaption { get; set; }
        public string? ShareImageFilename { get; set; }
        public string? DataFormat { get; set; }
        public string? ShareDescription { get; set; }
    }
}
