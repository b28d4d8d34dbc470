/*
 * Tests the certificate helpers of Utils against the certificate that the shared fixture installs
 * in the user's store: choosing it at a console prompt, finding it by public key, renewing the
 * reference, building its chain and sizing a signature.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using fendaLin.Applications.SigningCore;
using iTextSharp.text.pdf.security;
using Xunit;

namespace Tests
{
    [Collection("PKI")]
    public class CertificateTests
    {
        private readonly PkiFixture fixture;

        public CertificateTests(PkiFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void GetCertificateReturnsThePickedOneOrNull()
        {
            // GetCertificate reads its choice from standard input, so the test feeds it text: "1"
            // must yield the store's certificate, and an empty line must yield null.
            System.Console.SetIn(new StringReader("1\n"));
            Assert.Equal(fixture.StoreCertificate().Thumbprint, Utils.GetCertificate("Title", "Helper").Thumbprint);
            System.Console.SetIn(new StringReader("\n"));
            Assert.Null(Utils.GetCertificate("Title", "Helper"));
        }

        [Fact]
        public void GetCertificateExcludeAuthCCReturnsThePickedOne()
        {
            System.Console.SetIn(new StringReader("1\n"));
            Assert.Equal(fixture.StoreCertificate().Thumbprint, Utils.GetCertificateExcludeAuthCC("Title", "Helper").Thumbprint);
        }

        [Fact]
        public void GetCertificateByPublicKeyAndResetCertificate()
        {
            X509Certificate2 stored = fixture.StoreCertificate();
            X509Certificate2 cert = Utils.GetCertificate(stored.GetPublicKeyString());
            Assert.Equal(stored.Thumbprint, cert.Thumbprint);
            // A public key string that matches no stored certificate gives null instead of
            // throwing.
            Assert.Null(Utils.GetCertificate("00"));

            X509Certificate2 before = cert;
            Utils.ResetCertificate(ref cert);
            // ResetCertificate swaps in a new object through the ref parameter, but it must still
            // be the same certificate by thumbprint.
            Assert.NotSame(before, cert);
            Assert.Equal(stored.Thumbprint, cert.Thumbprint);
        }

        [Fact]
        public void GetChainGivesSignerThenCa()
        {
            X509Certificate2 cert = fixture.StoreCertificate();
            Assert.Equal(new[] { fixture.Pki.Signer, fixture.Pki.Ca }, Utils.GetChain(cert));
            Assert.Equal(new[] { fixture.Pki.Signer, fixture.Pki.Ca }, Utils.GetChain(cert, false));
        }

        [Fact]
        public void EstimateSignatureSizeCountsCrlsAndClients()
        {
            Org.BouncyCastle.X509.X509Certificate[] chain = { fixture.Pki.Signer, fixture.Pki.Ca };
            int crl = new CrlClientOnline().GetEncoded(fixture.Pki.Signer, null).Single().Length;
            Assert.Equal(16384, Utils.EstimateSignatureSize(chain, new ICrlClient[0], null, null));
            // With one online CRL client, an OCSP client and a TSA, the estimate grows beyond the
            // base by the fetched CRL's length plus three fixed amounts.
            Assert.Equal(16384 + crl + 10 + 4192 + 4192, Utils.EstimateSignatureSize(chain, new ICrlClient[] { new CrlClientOnline() }, new OcspClientBouncyCastle(), new TSAClientBouncyCastle(Utils.TSA_URL)));
        }
    }
}
