namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// The button that closed a message dialog or group drawer.
    /// </summary>
    public enum MessageResultType
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    /// <summary>
    /// What a message dialog hands its callback when it closes.
    /// </summary>
    public class MessageResult
    {
        public MessageResult(MessageResultType Button)
        {
            this.Button = Button;
        }

        public MessageResultType Button { get; private set; }
    }
}
