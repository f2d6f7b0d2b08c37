/*
 * Receiver for single characters, backspace requests and a keyboard-hidden notification.
 */
namespace Dalvidex.Ui.Common.Controls
{
    public interface IDalvidexKeyboardTarget
    {
        void SendChar(char c);
        void Backspace();
        void KeyboardHidden();
    }
}
