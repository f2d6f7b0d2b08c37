// Stand-in for NotificationsExtensions.TileContent (the NotificationsExtensions tile library), which no
// registry here serves: the one tile template its callers use. It writes the tile XML of the
// TileSquare150x150PeekImageAndText03 template (one image, four text lines) and makes a
// TileNotification from it.
using System.Security;
using System.Text;
using Windows.UI.Notifications;

namespace NotificationsExtensions.TileContent
{
    public interface INotificationContentText
    {
        string Text { get; set; }
    }

    public interface INotificationContentImage
    {
        string Src { get; set; }
        string Alt { get; set; }
    }

    public interface ITileSquare150x150PeekImageAndText03
    {
        INotificationContentImage Image { get; }
        INotificationContentText TextBody1 { get; }
        INotificationContentText TextBody2 { get; }
        INotificationContentText TextBody3 { get; }
        INotificationContentText TextBody4 { get; }
        string GetContent();
        TileNotification CreateNotification();
    }

    public static class TileContentFactory
    {
        public static ITileSquare150x150PeekImageAndText03 CreateTileSquare150x150PeekImageAndText03()
        {
            return new TileSquare150x150PeekImageAndText03();
        }
    }

    internal sealed class NotificationContentText : INotificationContentText
    {
        public string Text { get; set; }
    }

    internal sealed class NotificationContentImage : INotificationContentImage
    {
        public string Src { get; set; }
        public string Alt { get; set; }
    }

    internal sealed class TileSquare150x150PeekImageAndText03 : ITileSquare150x150PeekImageAndText03
    {
        private readonly NotificationContentImage m_image = new NotificationContentImage();
        private readonly NotificationContentText[] m_texts =
        {
            new NotificationContentText(), new NotificationContentText(),
            new NotificationContentText(), new NotificationContentText()
        };

        public INotificationContentImage Image { get { return m_image; } }
        public INotificationContentText TextBody1 { get { return m_texts[0]; } }
        public INotificationContentText TextBody2 { get { return m_texts[1]; } }
        public INotificationContentText TextBody3 { get { return m_texts[2]; } }
        public INotificationContentText TextBody4 { get { return m_texts[3]; } }

        public string GetContent()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<tile><visual version=\"2\">");
            sb.Append("<binding template=\"TileSquare150x150PeekImageAndText03\" fallback=\"TileSquarePeekImageAndText03\">");
            if (m_image.Src != null)
                sb.AppendFormat("<image id=\"1\" src=\"{0}\" alt=\"{1}\"/>", SecurityElement.Escape(m_image.Src), SecurityElement.Escape(m_image.Alt ?? ""));
            for (int i = 0; i < m_texts.Length; i++)
                if (m_texts[i].Text != null)
                    sb.AppendFormat("<text id=\"{0}\">{1}</text>", i + 1, SecurityElement.Escape(m_texts[i].Text));
            sb.Append("</binding></visual></tile>");
            return sb.ToString();
        }

        public TileNotification CreateNotification()
        {
            Windows.Data.Xml.Dom.XmlDocument xml = new Windows.Data.Xml.Dom.XmlDocument();
            xml.LoadXml(GetContent());
            return new TileNotification(xml);
        }
    }
}
