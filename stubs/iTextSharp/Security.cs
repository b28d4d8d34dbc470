// Stand-in for the iTextSharp 5 signing types that the library calls (namespace
// iTextSharp.text.pdf.security): the detached CMS signature is built with BouncyCastle and put into
// the PDF by iTextSharp.LGPLv2.Core, whose own CMS drops the CRLs that it signs.
extern alias lgpl;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using L = lgpl::iTextSharp.text.pdf;
using LS = lgpl::iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf.security
{
    public interface IExternalSignature
    {
        byte[] Sign(byte[] message);

        string GetHashAlgorithm();

        string GetEncryptionAlgorithm();
    }

    public enum CryptoStandard
    {
        CMS
    }

    public static class DigestAlgorithms
    {
        /// <summary>
        /// The OID of a digest name such as "SHA-256".
        /// </summary>
        public static string GetAllowedDigests(string name)
        {
            return LS.DigestAlgorithms.GetAllowedDigests(name);
        }

        /// <summary>
        /// The name of a digest OID, in the form "SHA256".
        /// </summary>
        public static string GetDigest(string oid)
        {
            return LS.DigestAlgorithms.GetDigest(oid);
        }
    }

    public static class CertificateUtil
    {
        private static readonly DerObjectIdentifier TSA_URL = new DerObjectIdentifier("1.2.840.113583.1.1.9.1");

        public static string GetOCSPURL(X509Certificate certificate)
        {
            return LS.CertificateUtil.GetOcspUrl(certificate);
        }

        internal static string GetCRLURL(X509Certificate certificate)
        {
            return LS.CertificateUtil.GetCrlUrl(certificate);
        }

        /// <summary>
        /// The location of the time-stamp extension, SEQUENCE { version, location GeneralName },
        /// or null when the certificate has none.
        /// </summary>
        public static string GetTSAURL(X509Certificate certificate)
        {
            Asn1OctetString extension = certificate.GetExtensionValue(TSA_URL);
            if (extension == null)
                return null;
            Asn1Sequence timestamp = Asn1Sequence.GetInstance(X509ExtensionUtilities.FromExtensionValue(extension));
            return DerIA5String.GetInstance(GeneralName.GetInstance(timestamp[1]).Name).GetString();
        }
    }

    public class PdfPKCS7
    {
        internal readonly X509Certificate SigningCertificate;
        internal readonly X509Certificate[] Certificates;
        private readonly bool isTsp;

        internal PdfPKCS7(X509Certificate signingCertificate, X509Certificate[] certificates, bool isTsp)
        {
            SigningCertificate = signingCertificate;
            Certificates = certificates;
            this.isTsp = isTsp;
        }

        /// <summary>
        /// True for a document timestamp (/SubFilter /ETSI.RFC3161).
        /// </summary>
        public bool IsTsp
        {
            get { return isTsp; }
        }
    }

    public static class MakeSignature
    {
        private static readonly DerObjectIdentifier REVOCATION_INFO_ARCHIVAL = new DerObjectIdentifier("1.2.840.113583.1.1.8");

        /// <summary>
        /// Signs the document's byte range with a detached CMS signature made by externalSignature,
        /// holding the OCSP response for chain[0] with issuer chain[1], the CRLs and a timestamp
        /// token; throws an IOException when it needs more room than estimatedSize. The stamper and
        /// the output stream are closed once signed.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain, ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            List<X509Certificate> certs = new List<X509Certificate>(chain);
            byte[] ocsp = null;
            if (ocspClient != null && certs.Count > 1)
                ocsp = ocspClient.GetEncoded(certs[0], certs[1], null);
            CmsContainer container = new CmsContainer(externalSignature, certs, ocsp, ProcessCrl(certs[0], crlList), tsaClient);
            LS.MakeSignature.SignExternalContainer(sap.Appearance, container, estimatedSize);
            sap.Stamper.Output.Close();
        }

        /// <summary>
        /// The CRL bytes that the clients give for cert, or null when there are none.
        /// </summary>
        public static ICollection<byte[]> ProcessCrl(X509Certificate cert, ICollection<ICrlClient> crlList)
        {
            List<byte[]> crlBytes = new List<byte[]>();
            foreach (ICrlClient client in crlList ?? new ICrlClient[0])
            {
                ICollection<byte[]> encoded = client.GetEncoded(cert, null);
                if (encoded != null)
                    crlBytes.AddRange(encoded);
            }
            return crlBytes.Count == 0 ? null : crlBytes;
        }

        /// <summary>
        /// The CMS SignedData: signed attributes content type, message digest and the revocation
        /// data (adbe-revocationInfoArchival), signed by the external signature, with the timestamp
        /// token over the signature value as unsigned attribute.
        /// </summary>
        private class CmsContainer : LS.IExternalSignatureContainer
        {
            private readonly IExternalSignature signature;
            private readonly List<X509Certificate> chain;
            private readonly byte[] ocsp;
            private readonly ICollection<byte[]> crls;
            private readonly ITSAClient tsa;

            internal CmsContainer(IExternalSignature signature, List<X509Certificate> chain, byte[] ocsp, ICollection<byte[]> crls, ITSAClient tsa)
            {
                this.signature = signature;
                this.chain = chain;
                this.ocsp = ocsp;
                this.crls = crls;
                this.tsa = tsa;
            }

            public void ModifySigningDictionary(L.PdfDictionary signDic)
            {
                signDic.Put(L.PdfName.Filter, L.PdfName.AdobePpklite);
                signDic.Put(L.PdfName.Subfilter, L.PdfName.AdbePkcs7Detached);
            }

            public byte[] Sign(Stream data)
            {
                byte[] hash = LS.DigestAlgorithms.Digest(data, DigestUtilities.GetDigest(signature.GetHashAlgorithm()));
                Asn1EncodableVector signed = new Asn1EncodableVector(
                    new Attribute(PkcsObjectIdentifiers.Pkcs9AtContentType, new DerSet(PkcsObjectIdentifiers.Data)),
                    new Attribute(PkcsObjectIdentifiers.Pkcs9AtMessageDigest, new DerSet(new DerOctetString(hash))));
                Asn1EncodableVector revocation = new Asn1EncodableVector();
                if (crls != null)
                    revocation.Add(new DerTaggedObject(true, 0, new DerSequence(crls.Select(c => Asn1Object.FromByteArray(c)).ToArray())));
                if (ocsp != null)
                    revocation.Add(new DerTaggedObject(true, 1, new DerSequence(Asn1Object.FromByteArray(OcspClientBouncyCastle.Response(ocsp)))));
                if (revocation.Count > 0)
                    signed.Add(new Attribute(REVOCATION_INFO_ARCHIVAL, new DerSet((Asn1Encodable)new DerSequence(revocation))));
                DerSet signedAttributes = new DerSet(signed);
                byte[] value = signature.Sign(signedAttributes.GetEncoded(Asn1Encodable.Der));

                Asn1Set unsignedAttributes = null;
                if (tsa != null)
                {
                    byte[] token = tsa.GetTimeStampToken(DigestUtilities.DoFinal(tsa.GetMessageDigest(), value));
                    unsignedAttributes = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token))));
                }
                AlgorithmIdentifier digest = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(signature.GetHashAlgorithm()), DerNull.Instance);
                AlgorithmIdentifier encryption = new AlgorithmIdentifier(signature.GetEncryptionAlgorithm() == "DSA" ? X9ObjectIdentifiers.IdDsa : PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);
                SignerInfo signer = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(chain[0].CertificateStructure)), digest, signedAttributes, encryption, new DerOctetString(value), unsignedAttributes);
                Asn1Set certificates = new DerSet(chain.Select(c => c.CertificateStructure).ToArray());
                SignedData signedData = new SignedData(new DerSet(digest), new ContentInfo(PkcsObjectIdentifiers.Data, null), certificates, null, new DerSet(signer));
                return new ContentInfo(PkcsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
            }
        }
    }
}
