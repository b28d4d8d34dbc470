// Stand-in for the iTextSharp 5 PDF types that the library calls (namespace iTextSharp.text.pdf):
// each hands its work on to iTextSharp.LGPLv2.Core, which the library's own code never sees.
extern alias lgpl;

using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using iTextSharp.text.pdf.security;
using L = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal readonly L.PdfReader Reader;

        public PdfReader(string filename)
        {
            Reader = new L.PdfReader(filename);
        }

        public AcroFields AcroFields
        {
            get { return new AcroFields(Reader.AcroFields); }
        }

        /// <summary>
        /// The XMP bytes of the catalog's /Metadata stream, or null when there are none.
        /// </summary>
        public byte[] Metadata
        {
            get { return Reader.Metadata; }
        }

        public void Close()
        {
            Reader.Close();
        }
    }

    public class AcroFields
    {
        internal static readonly L.PdfName ETSI_RFC3161 = new L.PdfName("ETSI.RFC3161");

        private readonly L.AcroFields fields;

        internal AcroFields(L.AcroFields fields)
        {
            this.fields = fields;
        }

        public List<string> GetSignatureNames()
        {
            return new List<string>(fields.GetSignatureNames());
        }

        public List<string> GetBlankSignatureNames()
        {
            return new List<string>(fields.GetBlankSignatureNames());
        }

        public bool SignatureCoversWholeDocument(string name)
        {
            return fields.SignatureCoversWholeDocument(name);
        }

        public int GetRevision(string name)
        {
            return fields.GetRevision(name);
        }

        public int TotalRevisions
        {
            get { return fields.TotalRevisions; }
        }

        /// <summary>
        /// Parses the signature's /Contents: a document timestamp as its RFC 3161 token, any other
        /// signature through LGPLv2.Core. Contents that don't parse throw.
        /// </summary>
        public PdfPKCS7 VerifySignature(string name)
        {
            L.PdfDictionary sig = fields.GetSignatureDictionary(name);
            // A name that is not a signature field makes sig null, so this line throws a
            // NullReferenceException; iTextSharp 5's VerifySignature returns null instead.
            if (!ETSI_RFC3161.Equals(sig.GetAsName(L.PdfName.Subfilter)))
            {
                L.PdfPkcs7 pk = fields.VerifySignature(name);
                return new PdfPKCS7(pk.SigningCertificate, pk.Certificates, false);
            }
            Asn1Object contentInfo = new Asn1InputStream(GetContents(name)).ReadObject();
            TimeStampToken token = new TimeStampToken(new CmsSignedData(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(contentInfo)));
            List<Org.BouncyCastle.X509.X509Certificate> certs = new List<Org.BouncyCastle.X509.X509Certificate>(token.GetCertificates().EnumerateMatches(null));
            Org.BouncyCastle.X509.X509Certificate signer = certs.Find(c => token.SignerID.Match(c));
            return new PdfPKCS7(signer, certs.ToArray(), true);
        }

        internal byte[] GetContents(string name)
        {
            return fields.GetSignatureDictionary(name).GetAsString(L.PdfName.Contents).GetOriginalBytes();
        }
    }

    public class PdfStamper
    {
        internal readonly L.PdfStamper Stamper;
        internal readonly Stream Output;
        private readonly PdfSignatureAppearance signatureAppearance;
        private LtvVerification ltvVerification;

        private PdfStamper(L.PdfStamper stamper, Stream output)
        {
            Stamper = stamper;
            Output = output;
            signatureAppearance = new PdfSignatureAppearance(this);
        }

        /// <summary>
        /// With append, the signature goes into an incremental update, so earlier signatures stay
        /// valid.
        /// </summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(L.PdfStamper.CreateSignature(reader.Reader, os, pdfVersion, tempFile, append), os);
        }

        public PdfSignatureAppearance SignatureAppearance
        {
            get { return signatureAppearance; }
        }

        public AcroFields AcroFields
        {
            get { return new AcroFields(Stamper.AcroFields); }
        }

        public LtvVerification LtvVerification
        {
            get
            {
                if (ltvVerification == null)
                    ltvVerification = new LtvVerification(this);
                return ltvVerification;
            }
        }

        /// <summary>
        /// Writes the /DSS that LtvVerification gathered into the incremental update; done before
        /// the update is closed by a signature.
        /// </summary>
        internal void MergeVerification()
        {
            if (ltvVerification != null)
                ltvVerification.Merge();
        }

        public void Close()
        {
            Stamper.Close();
        }
    }

    public class PdfSignatureAppearance
    {
        internal readonly L.PdfSignatureAppearance Appearance;
        internal readonly PdfStamper Stamper;

        internal PdfSignatureAppearance(PdfStamper stamper)
        {
            Stamper = stamper;
            Appearance = stamper.Stamper.SignatureAppearance;
            Appearance.Acro6Layers = true;
        }

        /// <summary>
        /// Reason, Location and Layer2Text can only be set in this stub; in iTextSharp 5 they can
        /// also be read back.
        /// </summary>
        public string Reason
        {
            set { Appearance.Reason = value; }
        }

        public string Location
        {
            set { Appearance.Location = value; }
        }

        public string Layer2Text
        {
            set { Appearance.Layer2Text = value; }
        }

        /// <summary>
        /// Signs into the existing blank signature field of that name.
        /// </summary>
        public void SetVisibleSignature(string fieldName)
        {
            Appearance.SetVisibleSignature(fieldName);
        }

        /// <summary>
        /// Called with the signature dictionary before it is written.
        /// </summary>
        public ISignatureEvent SignatureEvent
        {
            // SignatureEvent can only be set here; iTextSharp 5 also has a getter.
            set { Appearance.SignatureEvent = new SignatureEventAdapter(value); }
        }

        public interface ISignatureEvent
        {
            void GetSignatureDictionary(PdfDictionary sig);
        }

        private class SignatureEventAdapter : L.PdfSignatureAppearance.ISignatureEvent
        {
            private readonly ISignatureEvent signatureEvent;

            internal SignatureEventAdapter(ISignatureEvent signatureEvent)
            {
                this.signatureEvent = signatureEvent;
            }

            public void GetSignatureDictionary(L.PdfDictionary sig)
            {
                signatureEvent.GetSignatureDictionary(new PdfDictionary(sig));
            }
        }
    }

    public abstract class PdfObject
    {
        internal readonly L.PdfObject Value;

        internal PdfObject(L.PdfObject value)
        {
            Value = value;
        }
    }

    public class PdfName : PdfObject
    {
        /// <summary>
        /// NAME is the only predefined name and the constructor is private; iTextSharp 5's PdfName
        /// has a public string constructor and many predefined names.
        /// </summary>
        public static readonly PdfName NAME = new PdfName(L.PdfName.Name);

        private PdfName(L.PdfName name) : base(name)
        {
        }
    }

    public class PdfString : PdfObject
    {
        public PdfString(string value) : base(new L.PdfString(value))
        {
        }
    }

    public class PdfDictionary : PdfObject
    {
        /// <summary>
        /// The constructor is internal and Put is the only member; in iTextSharp 5 a PdfDictionary
        /// can be created by callers and read with Get and Keys.
        /// </summary>
        internal PdfDictionary(L.PdfDictionary dictionary) : base(dictionary)
        {
        }

        public void Put(PdfName key, PdfObject value)
        {
            ((L.PdfDictionary)Value).Put((L.PdfName)key.Value, value.Value);
        }
    }
}
