namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// Base of the mail clients: the transport security they connect with (none, implicit TLS on
    /// connect, or explicit TLS after the greeting).
    /// </summary>
    public abstract class SecureClient
    {
        public SecurityPolicies Security { get; set; }
    }
}
