/*
 * Tests two read-only PDF checks of Utils: whether a file holds a signature, and which PDF/A
 * conformance its metadata declares.
 */
using fendaLin.Applications.SigningCore;
using Xunit;

namespace Tests
{
    [Collection("PKI")]
    public class DocumentTests
    {
        private readonly PkiFixture fixture;

        public DocumentTests(PkiFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void HasSignatureTellsSignedFromUnsigned()
        {
            Assert.False(Utils.HasSignature(PkiFixture.Data("plain.pdf")));
            // A signature that can't be parsed counts as no signature rather than raising an
            // error.
            Assert.False(Utils.HasSignature(PkiFixture.Data("unparsable-signature.pdf")));
            Assert.True(Utils.HasSignature(fixture.SignWithBouncyCastle(PkiFixture.Data("plain.pdf"), fixture.Output("has.pdf"))));
        }

        [Fact]
        public void ReadConformancePdfaReadsElementsOrAttributes()
        {
            Assert.Equal("PDF/A-1B", Utils.ReadConformancePDFA(PkiFixture.Data("pdfa-elements.pdf")));
            Assert.Equal("PDF/A-2U", Utils.ReadConformancePDFA(PkiFixture.Data("pdfa-attributes.pdf")));
            // A file without PDF/A metadata gives an empty string, not null.
            Assert.Equal("", Utils.ReadConformancePDFA(PkiFixture.Data("plain.pdf")));
        }
    }
}
