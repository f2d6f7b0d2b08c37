/*
 * Sets up the client side of a BouncyCastle TLS handshake that checks the server against a fixed
 * list of certificates. CDalvidexTlsClient gives the library a new CDalvidexTlsAuthentication over
 * its list on each GetAuthentication call. During the handshake the library calls
 * NotifyServerCertificate, which compares the DER encoding of the server's first certificate byte
 * by byte with each known one and aborts with a bad_certificate alert when none match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Tls;

namespace Dalvidex.Runtime.Core.Connectors
{
    /// <summary>
    /// Accepts only server certificates contained in a known list
    /// </summary>
    internal class CDalvidexTlsAuthentication : TlsAuthentication
    {
        private List<X509CertificateStructure> m_certs;

        public CDalvidexTlsAuthentication(List<X509CertificateStructure> Certificates)
        {
            m_certs = Certificates;
        }

        public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
        {
            // Returns null, so no client certificate is offered when the server asks for one.
            return null;
        }

        public void NotifyServerCertificate(Certificate serverCertificate)
        {
            bool bFound = false;
            // A null list fails at once; an empty list matches nothing and ends in the
            // bad_certificate alert.
            if (m_certs == null) throw new Exception("Invalid certificate. No certificates to compare with.");
            foreach (X509CertificateStructure cert in m_certs)
            {
                byte[] knownData = cert.GetDerEncoded();
                byte[] serverData = serverCertificate.GetCertificateAt(0).GetDerEncoded();
                if (ArrayCompare(knownData, serverData))
                {
                    bFound = true;
                    break;
                }
            }
            if (!bFound) throw new TlsFatalAlert(AlertDescription.bad_certificate);
        }

        /// <summary>
        /// Arrays of different length differ; otherwise every byte must match.
        /// </summary>
        private bool ArrayCompare(byte[] Source, byte[] Dest)
        {
            if (Source.Length != Dest.Length) return false;
            for (int i = 0; i < Source.Length; i++)
            {
                if (Source[i] != Dest[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Same check as NotifyServerCertificate applied to certs[0], returning false instead of
        /// throwing; a null list gives false.
        /// </summary>
        public bool IsValid(X509CertificateStructure[] certs)
        {
            bool bValid = false;
            if (m_certs == null) return false;
            foreach (X509CertificateStructure cert in m_certs)
            {
                byte[] knownData = cert.GetDerEncoded();
                byte[] otherData = certs[0].GetDerEncoded();
                if (ArrayCompare(knownData, otherData))
                {
                    bValid = true;
                    break;
                }
            }
            return bValid;
        }
    }

    /// <summary>
    /// TLS client that validates the server against known certificates
    /// </summary>
    internal class CDalvidexTlsClient : DefaultTlsClient
    {
        private List<X509CertificateStructure> m_certs;

        protected Dictionary<object, object> m_clientExtensions;

        public CDalvidexTlsClient(List<X509CertificateStructure> Certificates)
        {
            m_certs = Certificates;
            m_clientExtensions = new Dictionary<object, object>();
        }

        public override IDictionary GetClientExtensions()
        {
            // Returns the dictionary created in the constructor, which nothing in this class adds
            // to.
            return m_clientExtensions;
        }

        public override TlsAuthentication GetAuthentication()
        {
            return new CDalvidexTlsAuthentication(m_certs);
        }
    }
}
