// Stand-in for iTextSharp 5's long-term validation (LtvVerification, LtvTimestamp), which
// iTextSharp.LGPLv2.Core lacks: OCSP responses and CRLs go into the document's /DSS, and a document
// timestamp closes the incremental update, both written through LGPLv2.Core's stamper.
extern alias lgpl;

using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using L = lgpl::iTextSharp.text.pdf;
using LS = lgpl::iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf.security
{
    public class LtvVerification
    {
        public enum CertificateOption
        {
            SIGNING_CERTIFICATE,
            WHOLE_CHAIN
        }

        /// <summary>
        /// OCSP_CRL: OCSP responses and CRLs both.
        /// </summary>
        public enum Level
        {
            OCSP_CRL
        }

        /// <summary>
        /// NO: the certificates themselves are not added.
        /// </summary>
        public enum CertificateInclusion
        {
            NO
        }

        private static readonly L.PdfName DSS = new L.PdfName("DSS");
        private static readonly L.PdfName OCSPS = new L.PdfName("OCSPs");
        private static readonly L.PdfName CRLS = new L.PdfName("CRLs");
        private static readonly L.PdfName VRI = new L.PdfName("VRI");
        private static readonly L.PdfName OCSP = new L.PdfName("OCSP");
        private static readonly L.PdfName CRL = new L.PdfName("CRL");

        private readonly PdfStamper stamper;
        private readonly L.PdfDictionary dss = new L.PdfDictionary();
        private readonly L.PdfArray ocsps;
        private readonly L.PdfArray crls;
        private readonly L.PdfDictionary vri = new L.PdfDictionary();

        /// <summary>
        /// Starts from the document's /DSS, so what an earlier update gathered stays.
        /// </summary>
        internal LtvVerification(PdfStamper stamper)
        {
            this.stamper = stamper;
            L.PdfDictionary old = stamper.Stamper.Reader.Catalog.GetAsDict(DSS);
            if (old != null)
                dss.Merge(old);
            ocsps = PutArray(dss, OCSPS);
            crls = PutArray(dss, CRLS);
            if (dss.GetAsDict(VRI) != null)
                vri.Merge(dss.GetAsDict(VRI));
            dss.Put(VRI, vri);
        }

        /// <summary>
        /// Fetches the OCSP responses and CRLs of the signature's signing certificate, or of each
        /// certificate of its chain, for /OCSPs, /CRLs and the signature's /VRI entry.
        /// </summary>
        public void AddVerification(string signatureName, IOcspClient ocsp, ICrlClient crl, CertificateOption certOption, Level level, CertificateInclusion certInclude)
        {
            AcroFields fields = stamper.AcroFields;
            PdfPKCS7 pk = fields.VerifySignature(signatureName);
            L.PdfDictionary entry = new L.PdfDictionary();
            L.PdfArray entryOcsps = PutArray(entry, OCSP);
            L.PdfArray entryCrls = PutArray(entry, CRL);
            X509Certificate cert = pk.SigningCertificate;
            while (cert != null)
            {
                X509Certificate issuer = Array.Find(pk.Certificates, c => c.SubjectDN.Equivalent(cert.IssuerDN) && !c.Equals(cert));
                byte[] basicResponse = ocsp.GetEncoded(cert, issuer, null);
                if (basicResponse != null)
                    Add(OcspClientBouncyCastle.Response(basicResponse), ocsps, entryOcsps);
                ICollection<byte[]> crlBytes = crl.GetEncoded(cert, null);
                if (crlBytes != null)
                {
                    foreach (byte[] c in crlBytes)
                        Add(c, crls, entryCrls);
                }
                cert = certOption == CertificateOption.WHOLE_CHAIN ? issuer : null;
            }
            string key = Hex.ToHexString(DigestUtilities.CalculateDigest("SHA-1", fields.GetContents(signatureName))).ToUpperInvariant();
            vri.Put(new L.PdfName(key), entry);
        }

        /// <summary>
        /// Writes the /DSS into the incremental update, in place of the document's own when it has one.
        /// </summary>
        internal void Merge()
        {
            L.PdfWriter writer = stamper.Stamper.Writer;
            L.PdfIndirectReference old = stamper.Stamper.Reader.Catalog.Get(DSS) as L.PdfIndirectReference;
            if (old != null)
                writer.AddToBody(dss, old);
            else
                writer.ExtraCatalog.Put(DSS, writer.AddToBody(dss).IndirectReference);
        }

        private static L.PdfArray PutArray(L.PdfDictionary dictionary, L.PdfName key)
        {
            L.PdfArray old = dictionary.GetAsArray(key);
            L.PdfArray array = old == null ? new L.PdfArray() : new L.PdfArray(old);
            dictionary.Put(key, array);
            return array;
        }

        private void Add(byte[] data, L.PdfArray all, L.PdfArray entry)
        {
            L.PdfIndirectReference reference = stamper.Stamper.Writer.AddToBody(new L.PdfStream(data)).IndirectReference;
            all.Add(reference);
            entry.Add(reference);
        }
    }

    public static class LtvTimestamp
    {
        private static readonly L.PdfName DOC_TIME_STAMP = new L.PdfName("DocTimeStamp");

        /// <summary>
        /// Adds a document timestamp whose /Contents is tsa's token over the digest of the byte
        /// range, with the /DSS that LtvVerification gathered, then closes the stamper and the
        /// output stream. A null signatureName gives a new field name.
        /// </summary>
        public static void Timestamp(PdfSignatureAppearance sap, ITSAClient tsa, string signatureName)
        {
            if (signatureName != null)
                sap.Appearance.SetVisibleSignature(new lgpl::iTextSharp.text.Rectangle(0, 0, 0, 0), 1, signatureName);
            sap.Stamper.MergeVerification();
            LS.MakeSignature.SignExternalContainer(sap.Appearance, new TimestampContainer(tsa), tsa.GetTokenSizeEstimate() + 32);
            sap.Stamper.Output.Close();
        }

        private class TimestampContainer : LS.IExternalSignatureContainer
        {
            private readonly ITSAClient tsa;

            internal TimestampContainer(ITSAClient tsa)
            {
                this.tsa = tsa;
            }

            public void ModifySigningDictionary(L.PdfDictionary signDic)
            {
                signDic.Put(L.PdfName.TYPE, DOC_TIME_STAMP);
                signDic.Put(L.PdfName.Filter, L.PdfName.AdobePpklite);
                signDic.Put(L.PdfName.Subfilter, AcroFields.ETSI_RFC3161);
            }

            public byte[] Sign(Stream data)
            {
                return tsa.GetTimeStampToken(LS.DigestAlgorithms.Digest(data, tsa.GetMessageDigest()));
            }
        }
    }
}
