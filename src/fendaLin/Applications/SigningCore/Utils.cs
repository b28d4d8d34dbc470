/*
 * Lets the user pick a signing certificate from the current user's personal store, builds its
 * chain, and signs PDFs with iTextSharp; it can also add long-term validation data and a document
 * timestamp. The Sign overloads all funnel into one retry loop. That loop estimates the signature
 * container size, signs, and on failure deletes the partial output, then either enlarges the
 * reserved space or switches the digest algorithm before trying again. A shared
 * CertificateInfoRetry instance remembers, per public key, which digest last succeeded, so later
 * calls reuse it. Certificates taken from the store are copied before the store instances are
 * reset, and ResetCertificate reloads a certificate by its public key between attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Xml;

using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

using Org.BouncyCastle.X509;
using System.Runtime.InteropServices;
using fendaLin.Applications.SigningCore;

namespace fendaLin.Applications.SigningCore
{
    public class Utils
    {
        /// <summary>
        /// HRESULT values compared with GetErrorCode results in the Sign retry loop: NTE_BAD_UID
        /// and NTE_BAD_ALGID trigger a digest switch, and NOT_ENOUGH_SPACE on an IOException grows
        /// the reserved signature space.
        /// </summary>
        public const int NTE_BAD_UID = -2146893823;
        public const int NTE_BAD_TYPE = -2146893814;
        public const int NTE_BAD_ALGID = -2146893816;
        public const int SCARD_W_CANCELLED_BY_USER = -2146434962;
        public const int NOT_ENOUGH_SPACE = -2146232800;

        /// <summary>
        /// Timestamp server used by AddLTV, and by Sign unless the chain names its own.
        /// </summary>
        public static string TSA_URL = "http://ts.cartaodecidadao.pt/tsa/server";

        /// <summary>
        /// Static, so the remembered digest survives across Sign calls for as long as the process
        /// runs, and is replaced whenever a certificate with a different public key is used.
        /// </summary>
        private static CertificateInfoRetry m_certificateInfoRetry = new CertificateInfoRetry();


        /// <summary>
        /// Returns true as soon as one signature field verifies without throwing; a signature whose
        /// verification throws counts as absent. The reader is closed on both return paths. The
        /// short Sign overload uses the result to choose an incremental update, so earlier
        /// signatures stay intact.
        /// </summary>
        public static bool HasSignature(string strFileName)
        {
            PdfReader readerCheckSignature = new PdfReader(strFileName);
            AcroFields af = readerCheckSignature.AcroFields;
            List<string> names = af.GetSignatureNames();
            for (int k = 0; k < names.Count; ++k)
            {
                string name = names[k];
                bool full = af.SignatureCoversWholeDocument(name);
                string revision = af.GetRevision(name) + " of " + af.TotalRevisions;
                PdfPKCS7 pk = null;
                try
                {
                    pk = af.VerifySignature(name);
                }
                catch (System.Exception)
                {
                }

                if (pk != null)
                {
                    readerCheckSignature.Close();
                    return true;
                }
            }
            readerCheckSignature.Close();
            return false;
        }

        /// <summary>
        /// Shows the certificate selection dialog over the whole personal store and returns a copy
        /// of the first selected certificate, or null when nothing is selected. The copy is taken
        /// before Reset, which releases the instance's state; afterwards both the selection and the
        /// store collection are reset.
        /// </summary>
        public static X509Certificate2 GetCertificate(string strTitle, string strHelper)
        {

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection cs = store.Certificates;
            X509Certificate2 aux = null;
            X509Certificate2Collection csFiltered = X509Certificate2UI.SelectFromCollection(cs, strTitle, strHelper, X509SelectionFlag.SingleSelection);
            for (int i = 0; i < csFiltered.Count; i++)
            {
                X509Certificate2 c = csFiltered[i];
                if (i == 0)
                {
                    aux = new X509Certificate2(c);
                }
                c.Reset();
            }

            for (int i = 0; i < cs.Count; i++)
            {
                X509Certificate2 c = cs[i];
                c.Reset();
            }
            store.Close();
            return aux;
        }

        /// <summary>
        /// Works like GetCertificate, but the dialog only offers certificates whose friendly name
        /// does not contain "Autenticação". The filtered copies are reset afterwards, and the
        /// returned certificate is a further copy of the selection.
        /// </summary>
        public static X509Certificate2 GetCertificateExcludeAuthCC(string strTitle, string strHelper)
        {

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection cs = store.Certificates;
            X509Certificate2 aux = null;

            X509Certificate2Collection csfiltered = new X509Certificate2Collection();
            for (int i = 0; i < cs.Count; i++)
            {
                X509Certificate2 c = cs[i];
                // An empty friendly name gives -1, so such certificates stay in the list.
                if (c.FriendlyName.IndexOf("Autenticação") < 0)
                {
                    csfiltered.Add(new X509Certificate2(c));
                }
                c.Reset();
            }
            X509Certificate2Collection csFiltered = X509Certificate2UI.SelectFromCollection(csfiltered, strTitle, strHelper, X509SelectionFlag.SingleSelection);
            for (int i = 0; i < csFiltered.Count; i++)
            {
                X509Certificate2 c = csFiltered[i];
                if (i == 0)
                {
                    aux = new X509Certificate2(c);
                }
                c.Reset();
            }

            for (int i = 0; i < csfiltered.Count; i++)
            {
                X509Certificate2 c = csfiltered[i];
                c.Reset();
            }
            store.Close();
            return aux;
        }

        /// <summary>
        /// Matches on the hex public key string and returns a copy, or null when none matches. If
        /// several certificates share the key, the last one in the store wins.
        /// </summary>
        public static X509Certificate2 GetCertificate(string strPublicKey)
        {

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection cs = store.Certificates;
            X509Certificate2 aux = null;
            for (int i = 0; i < cs.Count; i++)
            {
                X509Certificate2 c = cs[i];
                if (c.GetPublicKeyString() == strPublicKey)
                {
                    aux = new X509Certificate2(c);
                }
                c.Reset();
            }

            store.Close();
            return aux;
        }

        /// <summary>
        /// Replaces the caller's reference with a new instance loaded from the store by public key,
        /// so a retry does not reuse the old object. If the key cannot be read, the reference is
        /// left unchanged. If no store certificate matches any more, cert becomes null.
        /// </summary>
        public static void ResetCertificate (ref X509Certificate2 cert)
        {
            string strPublicKey = string.Empty;
            try
            {
                strPublicKey = cert.GetPublicKeyString();
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                cert.Reset();
            }
            catch (Exception)
            {

            }

            cert = Utils.GetCertificate(strPublicKey);
            return;
        }

        public static Org.BouncyCastle.X509.X509Certificate[] GetChain(X509Certificate2 cert)
        {
	        return GetChain(cert, true);
	    }

	    /// <summary>
	    /// Builds the chain with Windows X509Chain and converts each element to BouncyCastle
	    /// through its DER bytes, leaf first. With verify set, revocation is checked online;
	    /// otherwise it is not checked. Build's result is not examined, so whatever elements were
	    /// found are returned.
	    /// </summary>
	    public static Org.BouncyCastle.X509.X509Certificate[] GetChain(X509Certificate2 cert, bool verify)
	    {
	        Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
	        X509Chain ch = new X509Chain();
	        if (verify)
	        {
                ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
	            ch.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            }
	        else
	        {
                ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                ch.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            }
	        
	        ch.Build(cert);

            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[ch.ChainElements.Count];
	       

            for (int k = 0; k < ch.ChainElements.Count; k++)
            {
                X509ChainElement c = ch.ChainElements[k];
                chain[k] = cp.ReadCertificate(c.Certificate.RawData);
            }
        
            return chain;
        }

        /// <summary>
        /// Bytes reserved for the CMS container: a base of 16384, plus 10 bytes more than the
        /// length of each CRL found, plus 4192 each for OCSP and TSA. Example: no CRLs with both
        /// clients present gives 16384 + 4192 + 4192 = 24768.
        /// </summary>
        public static Int32 EstimateSignatureSize(System.Collections.Generic.ICollection<Org.BouncyCastle.X509.X509Certificate> chain, System.Collections.Generic.ICollection<iTextSharp.text.pdf.security.ICrlClient> crlList, iTextSharp.text.pdf.security.IOcspClient ocspClient, iTextSharp.text.pdf.security.ITSAClient tsaClient)
	    {
            System.Collections.Generic.List<Org.BouncyCastle.X509.X509Certificate> certs = new System.Collections.Generic.List<Org.BouncyCastle.X509.X509Certificate>(chain);
	        ICollection<byte[]> crlBytes = null;
            int i = 0;
            // Stops at the first certificate for which CRLs are obtained; later certificates are
            // not queried.
            while (crlBytes == null && i < certs.Count)
            {
                crlBytes = iTextSharp.text.pdf.security.MakeSignature.ProcessCrl(certs[i++], crlList);
            }
	        int estimatedSize = 16384;
	        if (crlBytes != null)
	        {
	            foreach (byte[] element in crlBytes)
	            {
	                estimatedSize += element.Length + 10;
	            }
	        }

	        if (ocspClient !=null)
            {
                estimatedSize += 4192;
            }

            if (tsaClient != null)
            {
                estimatedSize += 4192;
            }

	        return estimatedSize;
	    }

        /// <summary>
        /// Builds a verified chain and takes the OCSP and TSA URLs from the chain. Appends when the
        /// input already has a verifiable signature, and turns off certificate reset. The OCSP
        /// client is created without a URL, so a URL in the chain only decides whether OCSP is used
        /// at all.
        /// </summary>
        public static Boolean Sign(string strFileNameOriginal, string strFileNameResult, ref X509Certificate2 cert, SecureString ssPIN, out string strErrorMessage)
        {

            Org.BouncyCastle.X509.X509Certificate[] chain = GetChain(cert);


            TSAClientBouncyCastle tsaClient = null;
            OcspClientBouncyCastle ocspClient = null;
            String strTSAURL = string.Empty;
            string strOCSPURL = string.Empty;

            strTSAURL = TSA_URL;
            // Later chain elements overwrite earlier ones, so in a leaf-first chain an issuer's
            // URL wins over the leaf's.
            for (int i = 0; i < chain.Length; i++)
            {
                Org.BouncyCastle.X509.X509Certificate c = chain[i];
                if (iTextSharp.text.pdf.security.CertificateUtil.GetOCSPURL(c) != null)
                {
                    strOCSPURL = iTextSharp.text.pdf.security.CertificateUtil.GetOCSPURL(c);
                }


                if (iTextSharp.text.pdf.security.CertificateUtil.GetTSAURL(c) != null)
                {
                    strTSAURL = iTextSharp.text.pdf.security.CertificateUtil.GetTSAURL(c);
                }
            }


            // strTSAURL starts as TSA_URL, so a timestamp client is created unless TSA_URL is
            // empty and no certificate names a URL.
            if (strTSAURL != string.Empty)
            {
                tsaClient = new TSAClientBouncyCastle(strTSAURL);
            }

            if (strOCSPURL != string.Empty)
            {
                ocspClient = new OcspClientBouncyCastle();
            }


            return Sign(strFileNameOriginal, strFileNameResult, ref cert, ssPIN, chain, tsaClient, ocspClient, string.Empty, string.Empty, DateTime.Now, HasSignature(strFileNameOriginal), out strErrorMessage, false);
        }

        public static Boolean Sign(string strFileNameOriginal, string strFileNameResult, ref X509Certificate2 cert, SecureString ssPIN, Org.BouncyCastle.X509.X509Certificate[] chain, TSAClientBouncyCastle tsaClient, OcspClientBouncyCastle ocspClient, string strReason, string strLocation, DateTime dtDate, bool bAppend, out string strErrorMessage, bool bCanResetCert = true)
        {
            return Sign(strFileNameOriginal, strFileNameResult, ref cert, ssPIN, chain, tsaClient, ocspClient, strReason, strLocation, dtDate, bAppend, false, out strErrorMessage, bCanResetCert);
        }

        /// <summary>
        /// The local bUseSHA1 is thrown away, so callers of this overload cannot tell whether the
        /// SHA-1 fallback was needed. Automatic retry is switched on.
        /// </summary>
        public static bool Sign(string strFileNameOriginal, string strFileNameResult, ref X509Certificate2 cert, SecureString ssPIN, Org.BouncyCastle.X509.X509Certificate[] chain, TSAClientBouncyCastle tsaClient, OcspClientBouncyCastle ocspClient, string strReason, string strLocation, DateTime dtDate, bool bAppend, bool bUseSignatureField, out string strErrorMessage, bool bCanResetCert = true)
        {
            bool bUseSHA1 = false;
            return Sign(strFileNameOriginal, strFileNameResult, ref cert, ssPIN, chain, tsaClient, ocspClient, strReason, strLocation, dtDate, bAppend, bUseSignatureField, out strErrorMessage, ref bUseSHA1, true,  bCanResetCert);
        }

        /// <summary>
        /// Each pass reopens the source and recreates the result file. The loop repeats while a
        /// failure leaves retryDifferentAlgorithm or retryNotEnoughtSpace set; success clears both
        /// flags. On giving up, it returns false and appends the exception message to
        /// strErrorMessage. bUseSHA1 seeds the first attempt's retry flag, and is set to true on
        /// return when an algorithm error occurs with automatic retry off, so the caller can call
        /// again.
        /// </summary>
        public static Boolean Sign(string strFileNameOriginal, string strFileNameResult, ref X509Certificate2 cert, SecureString ssPIN, Org.BouncyCastle.X509.X509Certificate[] chain, TSAClientBouncyCastle tsaClient, OcspClientBouncyCastle ocspClient, string strReason, string strLocation, DateTime dtDate, bool bAppend, bool bUseSignatureField, out string strErrorMessage, ref bool bUseSHA1, bool bAutoRetryDiferentAlgorithm, bool bCanResetCert = true)
        {
            strErrorMessage = string.Empty;

            PdfReader reader = null;
            FileStream fs = null;
            PdfStamper stp = null;
            PdfSignatureAppearance sap = null;
            // retryDifferentAlgorithm marks an attempt with the retry digest, and
            // triedDifferentAlgorithm stops a second failure there from looping forever.
            bool retryDifferentAlgorithm = bUseSHA1;
            bool triedDifferentAlgorithm = false;
            List<iTextSharp.text.pdf.security.CrlClientOnline> crlList = new List<iTextSharp.text.pdf.security.CrlClientOnline>();
            bool retryNotEnoughtSpace = false;
            // Computed once before the loop; only the not-enough-space path enlarges it.
            Int32 nEstimatedSize = Utils.EstimateSignatureSize(chain, crlList.ToArray(), ocspClient, tsaClient);
            do
            {

                try
                {
                    // Marks that an attempt with the retry digest has been made, so a later
                    // failure of that attempt ends the loop.
                    if (retryDifferentAlgorithm)
                    {
                        triedDifferentAlgorithm = true;
                    }
                    reader = new PdfReader(strFileNameOriginal);
                    fs = new FileStream(strFileNameResult, FileMode.Create, FileAccess.ReadWrite);
                    // '\0' keeps the source PDF version, and bAppend writes an incremental update
                    // instead of rewriting the file.
                    stp = PdfStamper.CreateSignature(reader, fs, '\0', null, bAppend);
                    sap = stp.SignatureAppearance;
                    sap.Reason = strReason;
                    sap.Location = strLocation;

                    // The event writes the signer's simple name into the /Name entry of the
                    // signature dictionary.
                    MySignatureEvent mse = new MySignatureEvent();
                    mse.FullName = cert.GetNameInfo(X509NameType.SimpleName, false);
                    sap.SignatureEvent = mse;

                    //vai buscar os campos de assinatura
                    if (bUseSignatureField)
                    {

                        AcroFields af = reader.AcroFields;
                        List<string> names = af.GetBlankSignatureNames();
                        names.Sort();
                       
                        // Only the alphabetically first blank signature field gets the visible
                        // appearance, stamped with the current clock time. With no blank fields
                        // the signature stays invisible.
                        if (names.Count > 0)
                        {
                           
                            sap.Layer2Text = string.Format("Assinado por {0}\nData: {1}", cert.GetNameInfo(X509NameType.SimpleName, false), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            sap.SetVisibleSignature(names[0]);
                        }
                        
                    }

                    // The shared CertificateInfoRetry picks the digest. It is SHA-256 normally and
                    // SHA-1 on a retry, unless an earlier success with the same key recorded a
                    // digest.
                    IExternalSignature pks = m_certificateInfoRetry.GetExternalSignature(cert, ssPIN, retryDifferentAlgorithm);

                    // The catch below treats an IOException carrying NOT_ENOUGH_SPACE as meaning
                    // the container outgrew nEstimatedSize.
                    iTextSharp.text.pdf.security.MakeSignature.SignDetached(sap, pks, chain, crlList.ToArray(), ocspClient, tsaClient, nEstimatedSize, iTextSharp.text.pdf.security.CryptoStandard.CMS);

                    stp.Close();
                    reader.Close();

                    

                    // Records the digest as known-good for this key, subject to the rules in
                    // CertificateInfoRetry.Successfull.
                    m_certificateInfoRetry.Successfull(retryDifferentAlgorithm);
                    retryDifferentAlgorithm = false;
                    retryNotEnoughtSpace = false;
                }
                catch (Exception ex)
                {
                    // The stream is disposed before the delete, because the partial output file
                    // cannot be deleted while it is still open.
                    if (fs != null)
                        fs.Dispose();


                    if (System.IO.File.Exists(strFileNameResult))
                    {
                        System.IO.File.Delete(strFileNameResult);
                    }

                    if (reader != null)
                    {
                        reader.Close();
                    }

                    // The exact type is compared, so IOException subclasses skip this path. Each
                    // retry adds 32768: from a base of 16384, attempts run at 16384, 49152, 81920,
                    // 114688 and 147456, and the next value, 180224, exceeds 150000 and gives up.
                    // continue jumps to the loop condition, which holds because
                    // retryNotEnoughtSpace is set.
                    if (ex.GetType() == typeof(IOException) && Utils.GetErrorCode(ex) == NOT_ENOUGH_SPACE)
                    {
                        
                            nEstimatedSize += 32768;
                            if (bCanResetCert)
                            {
                                ResetCertificate(ref cert);
                            }
                            retryNotEnoughtSpace = true;
                            if (nEstimatedSize > 150000)
                            {
                                strErrorMessage += ex.Message;  
                                return false;
                            }
                            continue;

                    }
                    else
                    {
                        retryNotEnoughtSpace = false;
                    }

                    // An algorithm error flips the flag. The first one turns the retry on; a
                    // second one while already retrying turns it off, and the check below then
                    // gives up.
                    if (ex.GetType() == typeof(System.Security.Cryptography.CryptographicException))
                    {
                        if (GetErrorCode(ex) == Utils.NTE_BAD_UID || GetErrorCode(ex) == Utils.NTE_BAD_ALGID)
                        {
                            if (!retryDifferentAlgorithm)
                                retryDifferentAlgorithm = true;
                            else
                                retryDifferentAlgorithm = false;
                        }
                    }

                    // Any other error, or a second algorithm error, ends the call here.
                    if (!retryDifferentAlgorithm)
                    {
                        
                        strErrorMessage += ex.Message;
                        return false;
                    }
                    else
                    {
                        // With automatic retry off, setting bUseSHA1 tells the caller to repeat
                        // the call itself with the SHA-1 path.
                        if (retryDifferentAlgorithm && !bAutoRetryDiferentAlgorithm)
                        {
                            if (!bUseSHA1)
                                bUseSHA1 = true;

                            strErrorMessage += ex.Message;
                            return false;
                        }
                        else
                        {
                            if (bCanResetCert)
                            {
                                ResetCertificate(ref cert);
                            }

                            // Reached when the retry attempt itself failed with an error other
                            // than an algorithm error, since an algorithm error would have cleared
                            // the flag above. Without this check the loop would repeat
                            // indefinitely.
                            if (triedDifferentAlgorithm)
                            {
                                strErrorMessage += ex.Message;
                                return false;
                            }
                        }
                    }


                }




            } while (retryDifferentAlgorithm || retryNotEnoughtSpace);

            return true;

        }


        /// <summary>
        /// Reads the XMP metadata as ASCII and finds the rdf:Description that declares the pdfaid
        /// namespace. It reads part and conformance from child elements, or from attributes when
        /// these are missing. Example: part "1" with conformance "B" gives "PDF/A-1B". Returns an
        /// empty string when there is no metadata, no such schema or a missing value, or when
        /// parsing throws.
        /// </summary>
        public static string ReadConformancePDFA(string strFileName)
        {
            PdfReader reader = new PdfReader(strFileName);
            string sPDFA = string.Empty;
            try
            {
                string sMetadata = System.Text.Encoding.ASCII.GetString(reader.Metadata);
                XmlDocument xmlDoc = new XmlDocument();
                // Stops the parser from resolving external entities or DTDs referenced by the
                // metadata.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(sMetadata);
                XmlNodeList xmlNodeList = xmlDoc.GetElementsByTagName("rdf:Description");
                XmlNode valuePDAFIdentificationSchemaNode = null;
                // break only leaves the attribute loop, so the last matching Description wins.
                foreach (XmlNode xmlNode in xmlNodeList)
                {

                    foreach (XmlAttribute fieldAtributte in xmlNode.Attributes)
                    {
                        if (fieldAtributte.Name == "xmlns:pdfaid")
                        {
                            valuePDAFIdentificationSchemaNode = xmlNode;
                            break;
                        }
                    }

                }

                if(valuePDAFIdentificationSchemaNode == null)
                {
                    reader.Close();
                    return sPDFA;
                }

                string szPart = null;
                string szConformance = null;
				
				foreach (XmlNode xmlNode in valuePDAFIdentificationSchemaNode.ChildNodes){
					if(xmlNode.Name == "pdfaid:part"){
                        szPart = xmlNode.InnerText;
					}
					else if(xmlNode.Name == "pdfaid:conformance"){
                            szConformance = xmlNode.InnerText;
					}
				}

                // Covers the compact XMP form, where the values are attributes of the Description
                // element.
                if (szPart == null || szConformance == null)
                {
                    foreach (XmlAttribute fieldAtributte in valuePDAFIdentificationSchemaNode.Attributes)
                    {
                        if (fieldAtributte.Name == "pdfaid:part")
                        {
                            szPart = fieldAtributte.InnerText;
                        }
                        else if (fieldAtributte.Name == "pdfaid:conformance")
                        {
                            szConformance = fieldAtributte.InnerText;
                        }
                    }
                }

                if(szPart == null || szConformance == null)
                {
                    reader.Close();
                    return sPDFA;
                }


                sPDFA = string.Format("PDF/A-{0}{1}", szPart, szConformance);
                

                reader.Close();
            }
	        catch (Exception)
	        {
                reader.Close();
	        }

            return sPDFA;
        }

        /// <summary>
        /// Appends an incremental update containing OCSP and CRL validation data followed by a
        /// document timestamp from TSA_URL. Returns false and deletes the partial output on any
        /// exception.
        /// </summary>
        public static Boolean AddLTV(string strFileNameOriginal, string strFileNameResult, out string strErrorMessage)
        {
            strErrorMessage = string.Empty;


            FileStream fs = null;
            PdfReader document = null;

           

            OcspClientBouncyCastle ocspClient = new OcspClientBouncyCastle();
            ITSAClient tsaClient = new TSAClientBouncyCastle(TSA_URL);
            ICrlClient crlClient = new CrlClientOnline();

            try
            {




                document = new PdfReader(strFileNameOriginal);
                fs = new FileStream(strFileNameResult, FileMode.Create, FileAccess.ReadWrite);
                PdfStamper stp = PdfStamper.CreateSignature(document, fs, '\0', null, true);
                LtvVerification v = stp.LtvVerification;

                AcroFields af = stp.AcroFields;
                List<string> names = af.GetSignatureNames();

                bool addedVerificationTst = false;
                if (names.Count > 0)
                {
                    // When the newest signature is a timestamp, only its signing certificate's
                    // data is added. Otherwise every signature gets data for its whole chain.
                    string name = names[names.Count - 1];
                    PdfPKCS7 pkcs7 = af.VerifySignature(name);
                    if (pkcs7.IsTsp)
                    {
                        v.AddVerification(name, ocspClient, crlClient, LtvVerification.CertificateOption.SIGNING_CERTIFICATE, LtvVerification.Level.OCSP_CRL, LtvVerification.CertificateInclusion.NO);
                        addedVerificationTst = true;
                    }
                  

                   

                }

                if (!addedVerificationTst)
                {
                    for (int k = 0; k < names.Count; ++k)
                    {
                        string name = names[k];
                        v.AddVerification(name, ocspClient, crlClient, LtvVerification.CertificateOption.WHOLE_CHAIN, LtvVerification.Level.OCSP_CRL, LtvVerification.CertificateInclusion.NO);
                    
                    }
                }



                PdfSignatureAppearance sap = stp.SignatureAppearance;


                // Writes the timestamp signature and completes the output; the stamper is not
                // closed separately afterwards.
                LtvTimestamp.Timestamp(sap, tsaClient, null);

                document.Close();
                return true;

            }
	        catch (Exception ex)
	        {

                if (fs != null)
                {
                    fs.Dispose();
                }


                if (System.IO.File.Exists(strFileNameResult))
                {
                    System.IO.File.Delete(strFileNameResult);
                }

                if (document != null)
                {
                    document.Close();
                }

                strErrorMessage = ex.Message;
                return false;
	        }
        }

        /// <summary>
        /// iTextSharp calls GetSignatureDictionary while building the signature dictionary, and the
        /// name set through FullName before signing is stored there as /Name.
        /// </summary>
        private class MySignatureEvent : PdfSignatureAppearance.ISignatureEvent
        {
            private string fullName;

            public string FullName
            {
                set { fullName = value; }
            }

            public void GetSignatureDictionary(PdfDictionary sig)
            {
                sig.Put(PdfName.NAME, new PdfString(fullName));
            }
        }

        /// <summary>
        /// For a managed exception this yields its HResult, which is what the NTE_ and
        /// NOT_ENOUGH_SPACE constants are compared against.
        /// </summary>
        public static int GetErrorCode(Exception e)
        {
            return Marshal.GetHRForException(e);
        }

        /// <summary>
        /// Remembers a digest choice for one public key at a time, and clears its state when the
        /// key changes. Example: SHA-256 fails, a retry with SHA-1 succeeds with nRetries 1, and
        /// nothing is recorded. The next call fails the same way and its retry succeeds with
        /// nRetries 2, so SHA-1 is recorded and then used even on non-retry attempts.
        /// </summary>
        private class CertificateInfoRetry
        {
            string strCertificatePublicKey = string.Empty;
            string strDigestAlgorithmSuccessfull = string.Empty;
            string strDigestAlgorithmTry = string.Empty;
            int nRetries = 0;

        public IExternalSignature GetExternalSignature(X509Certificate2 cert, SecureString ssPIN, bool bRetry)
        {
            string strKey = cert.GetPublicKeyString();

            //this is a new certificate, reset info
            if(strKey != strCertificatePublicKey)
            {
                nRetries = 0;
                strCertificatePublicKey = strKey;
                strDigestAlgorithmSuccessfull = string.Empty;
                strDigestAlgorithmTry = string.Empty;
            }

            //if successfull info is empty means we have no clues about cert so we try SHA1 in the first time
            if(strDigestAlgorithmSuccessfull == string.Empty)
            {
                if (bRetry)
                    strDigestAlgorithmTry = "SHA-1";
                else
                    strDigestAlgorithmTry = "SHA-256";
            }
            else
            {
                strDigestAlgorithmTry = strDigestAlgorithmSuccessfull;
            }

            // Counts retry attempts across Sign calls for the current key; only a change of key
            // resets it.
            if (bRetry)
                nRetries++;

            return new X509Certificate2SignaturePIN(cert, strDigestAlgorithmTry, ssPIN);
        }

            public void Successfull(bool bRetry)
            {
                if (!bRetry)
                    strDigestAlgorithmSuccessfull = strDigestAlgorithmTry;
                else
                {
                    if (nRetries > 1)
                        strDigestAlgorithmSuccessfull = strDigestAlgorithmTry;
                }
            }
        }

    }
}
