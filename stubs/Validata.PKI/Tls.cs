// Stand-in for the Validata PKI library's TLS session, on BouncyCastle's TLS client in its non-blocking
// form: bytes received go in, bytes to send come out. Left out: BouncyCastle has no GOST cipher suites, so
// the client offers TLS 1.2 with its default suites, and it does not check the server's certificate chain.
using System;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Validata.PKI
{
    public partial class VcertObject
    {
        public TlsSessionCtx TlsSessionCreate(byte[] clientCert, TlsFlags flags)
        {
            return new TlsSessionCtx(m_random);
        }
    }

    public class TlsSessionCtx
    {
        public enum TlsQueryType { kTlsQueryPeerCert }

        readonly TlsClientProtocol m_protocol = new TlsClientProtocol();
        readonly Client m_client;

        internal TlsSessionCtx(SecureRandom random)
        {
            m_client = new Client(new BcTlsCrypto(random));
            m_protocol.Connect(m_client);
        }

        byte[] Output()
        {
            int n = m_protocol.GetAvailableOutputBytes();
            if (n == 0)
            {
                return null;
            }
            byte[] data = new byte[n];
            m_protocol.ReadOutput(data, 0, n);
            return data;
        }

        public byte[] Handshake(byte[] received)
        {
            if (received != null)
            {
                m_protocol.OfferInput(received);
            }
            return Output();
        }

        public bool Complete()
        {
            return m_client.done;
        }

        public byte[] Query(TlsQueryType type)
        {
            return m_client.peerCert;
        }

        public byte[] Write(byte[] plain)
        {
            m_protocol.WriteApplicationData(plain, 0, plain.Length);
            return Output();
        }

        public byte[] Read(byte[] received)
        {
            m_protocol.OfferInput(received);
            byte[] plain = new byte[m_protocol.GetAvailableInputBytes()];
            m_protocol.ReadInput(plain, 0, plain.Length);
            return plain;
        }

        class Client : DefaultTlsClient
        {
            internal bool done;
            internal byte[] peerCert;

            public Client(TlsCrypto crypto) : base(crypto) { }

            protected override ProtocolVersion[] GetSupportedVersions()
            {
                return ProtocolVersion.TLSv12.Only();
            }

            public override void NotifyHandshakeComplete()
            {
                base.NotifyHandshakeComplete();
                done = true;
            }

            public override TlsAuthentication GetAuthentication()
            {
                return new Authentication(this);
            }

            class Authentication : TlsAuthentication
            {
                readonly Client m_client;
                public Authentication(Client client) { m_client = client; }

                public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
                {
                    m_client.peerCert = serverCertificate.Certificate.GetCertificateAt(0).GetEncoded();
                }

                public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
                {
                    return null;
                }
            }
        }
    }
}
