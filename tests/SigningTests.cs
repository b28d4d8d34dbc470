/*
 * Tests the signing paths end to end against the shared PKI server: a BouncyCastle signature that
 * must verify with its timestamp and OCSP response, the private key check, the Utils.Sign
 * overloads, and AddLTV adding validation data and document timestamps. Signed inputs come from
 * the fixture's SignWithBouncyCastle. Outputs go into the fixture's temporary folder under
 * distinct names.
 */
extern alias lgpl;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using fendaLin.Applications.SigningCore;
using iTextSharp.text.pdf.security;
using Xunit;
using L = lgpl::iTextSharp.text.pdf;

namespace Tests
{
    [Collection("PKI")]
    public class SigningTests
    {
        private readonly PkiFixture fixture;

        public SigningTests(PkiFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void BouncyCastleSignatureVerifiesAndHoldsTimestampAndOcsp()
        {
            L.PdfReader reader = new L.PdfReader(fixture.SignWithBouncyCastle(PkiFixture.Data("plain.pdf"), fixture.Output("bc.pdf")));
            L.AcroFields fields = reader.AcroFields;
            L.PdfPkcs7 pk = fields.VerifySignature(fields.GetSignatureNames().Single());
            // Verify checks the signature over the byte range. VerifyTimestampImprint checks that
            // the timestamp token's imprint matches the digest of the signature value.
            Assert.True(pk.Verify());
            Assert.True(pk.VerifyTimestampImprint());
            Assert.NotNull(pk.Ocsp);
            reader.Close();
        }

        [Fact]
        public void BouncyCastleSignatureRefusesCertificateWithoutPrivateKey()
        {
            // Built from the encoded certificate alone, this object carries no private key.
            X509Certificate2 publicOnly = new X509Certificate2(fixture.Pki.Signer.GetEncoded());
            ArgumentException e = Assert.Throws<ArgumentException>(() => new BouncyCastleX509CertificateSignaturePIN(publicOnly, "SHA-256", PkiFixture.Pin()));
            Assert.Equal("No private key.", e.Message);
        }

        /// <summary>
        /// Mono gives the store's key without a CSP container, so X509Certificate2SignaturePIN can't
        /// reopen it with the PIN: each overload gets that far, then fails and deletes its output.
        /// </summary>
        [Fact]
        public void SignFailsAtTheCspStepInEveryOverload()
        {
            X509Certificate2 cert = fixture.StoreCertificate();
            Org.BouncyCastle.X509.X509Certificate[] chain = Utils.GetChain(cert);
            TSAClientBouncyCastle tsa = new TSAClientBouncyCastle(Utils.TSA_URL);
            OcspClientBouncyCastle ocsp = new OcspClientBouncyCastle();
            string input = PkiFixture.Data("blank.pdf");
            string output = fixture.Output("sign.pdf");
            string message;
            // The last overload takes this flag by ref, so it has to be a variable.
            bool useSha1 = false;

            // Each call reuses cert by ref and the same output path. The helper checks after every
            // call that the failure left no file behind, so the next overload starts without one.
            AssertCspFailure(Utils.Sign(input, output, ref cert, PkiFixture.Pin(), out message), message, output);
            AssertCspFailure(Utils.Sign(input, output, ref cert, PkiFixture.Pin(), chain, tsa, ocsp, "Reason", "Location", DateTime.Now, false, out message), message, output);
            AssertCspFailure(Utils.Sign(input, output, ref cert, PkiFixture.Pin(), chain, tsa, ocsp, "Reason", "Location", DateTime.Now, false, true, out message), message, output);
            AssertCspFailure(Utils.Sign(input, output, ref cert, PkiFixture.Pin(), chain, tsa, ocsp, "Reason", "Location", DateTime.Now, false, true, out message, ref useSha1, false), message, output);
        }

        private static void AssertCspFailure(bool signed, string message, string output)
        {
            Assert.False(signed);
            // The out message must carry the key-store error text unchanged.
            Assert.Equal("Keyset does not exist", message);
            Assert.False(File.Exists(output));
        }

        /// <summary>
        /// The first AddLTV gathers the signer's OCSP response and CRL; the second, whose last
        /// signature is a document timestamp, adds only the TSA's.
        /// </summary>
        [Fact]
        public void AddLtvAddsDssAndDocumentTimestamp()
        {
            string signed = fixture.SignWithBouncyCastle(PkiFixture.Data("plain.pdf"), fixture.Output("ltv.pdf"));
            string once = fixture.Output("ltv1.pdf");
            string twice = fixture.Output("ltv2.pdf");
            string message;

            // The message serves as the assertion's text, so a failure shows why AddLTV returned
            // false.
            Assert.True(Utils.AddLTV(signed, once, out message), message);
            Assert.True(Utils.HasSignature(once));
            AssertDssAndTimestamp(once, 1);
            Assert.True(Utils.AddLTV(once, twice, out message), message);
            // The counts are cumulative, so the second pass must keep the DSS entries added by the
            // first.
            AssertDssAndTimestamp(twice, 2);
        }

        private static void AssertDssAndTimestamp(string file, int responses)
        {
            L.PdfReader reader = new L.PdfReader(file);
            L.PdfDictionary dss = reader.Catalog.GetAsDict(new L.PdfName("DSS"));
            // Both the OCSPs and the CRLs arrays must hold exactly the expected number of entries.
            // A missing DSS dictionary would make this line throw a null reference.
            Assert.Equal(responses, dss.GetAsArray(new L.PdfName("OCSPs")).Size);
            Assert.Equal(responses, dss.GetAsArray(new L.PdfName("CRLs")).Size);
            L.AcroFields fields = reader.AcroFields;
            string last = fields.GetSignatureNames().Last();
            Assert.Equal("/ETSI.RFC3161", fields.GetSignatureDictionary(last).GetAsName(L.PdfName.Subfilter).ToString());
            // The newest signature must be a document timestamp that covers the whole file, so
            // nothing may follow it.
            Assert.True(fields.SignatureCoversWholeDocument(last));
            reader.Close();
        }

        [Fact]
        public void AddLtvOnMissingInputFailsWithoutOutput()
        {
            string output = fixture.Output("missing-ltv.pdf");
            string message;
            // The input path lies in the fixture folder but was never written. AddLTV must report
            // the failure through message rather than throw, and must create no output.
            Assert.False(Utils.AddLTV(fixture.Output("missing.pdf"), output, out message));
            Assert.NotEmpty(message);
            Assert.False(File.Exists(output));
        }
    }
}
