namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// What the SMTP server announced in its greeting: the authentication mechanisms it accepts
    /// and the largest message it takes.
    /// </summary>
    public class SmtpServerCapability
    {
        public SaslMechanics AuthenticationMechanisms { get; internal set; }

        public SmtpSize MaximumMessageSize { get; internal set; }
    }
}
