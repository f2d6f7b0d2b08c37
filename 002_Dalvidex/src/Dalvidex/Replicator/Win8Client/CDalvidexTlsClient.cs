/*
 * Bouncy Castle TLS client with default settings, authenticating through
 * CDalvidexTlsAuthentication.
 */
using Org.BouncyCastle.Crypto.Tls;

namespace Dalvidex.Replicator.Win8Client
{
    public class CDalvidexTlsClient : DefaultTlsClient
    {
        public override TlsAuthentication GetAuthentication()
        {
            return new CDalvidexTlsAuthentication();
        }
    }
}
