/*
 * Supplies a TLS authentication that offers no client certificate and takes no action on the
 * server certificate it receives.
 */
using Org.BouncyCastle.Crypto.Tls;

namespace Dalvidex.Replicator.Win8Client
{
    public class CDalvidexTlsAuthentication : TlsAuthentication
    {
        public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
        {
            return null;
        }

        public void NotifyServerCertificate(Certificate serverCertificate)
        {
        }
    }
}
