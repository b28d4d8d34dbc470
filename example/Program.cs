// A caller of the library. Commands:
//   sign IN OUT     Utils.Sign, with the certificate picked on the console and its PIN
//   signbc IN OUT   the same certificate through BouncyCastleX509CertificateSignaturePIN and
//                   MakeSignature.SignDetached
//   ltv IN OUT      Utils.AddLTV
//   check FILE      Utils.HasSignature and Utils.ReadConformancePDFA
// TSA_URL, when set, is the timestamp server that Utils uses.
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using fendaLin.Applications.SigningCore;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Utils.TSA_URL = Environment.GetEnvironmentVariable("TSA_URL") ?? Utils.TSA_URL;
            if (args[0] == "check")
            {
                Console.WriteLine("signed: {0}; PDF/A: {1}", Utils.HasSignature(args[1]), Utils.ReadConformancePDFA(args[1]));
                return 0;
            }

            string message = string.Empty;
            bool done;
            if (args[0] == "ltv")
            {
                done = Utils.AddLTV(args[1], args[2], out message);
            }
            else
            {
                X509Certificate2 cert = Utils.GetCertificateExcludeAuthCC("Certificates", "Choose the certificate to sign with:");
                if (cert == null)
                {
                    Console.WriteLine("No certificate chosen.");
                    return 1;
                }
                Console.Write("PIN: ");
                SecureString pin = new SecureString();
                foreach (char c in Console.ReadLine() ?? string.Empty)
                    pin.AppendChar(c);

                if (args[0] == "sign")
                    done = Utils.Sign(args[1], args[2], ref cert, pin, out message);
                else
                    done = SignWithBouncyCastle(args[1], args[2], cert, pin);
            }
            Console.WriteLine(done ? "Written: " + args[2] : "Failed: " + message);
            return done ? 0 : 1;
        }

        /// <summary>
        /// Signs with the key read out of the certificate, with its chain's OCSP responder, CRLs and
        /// timestamp server, keeping an existing signature valid.
        /// </summary>
        private static bool SignWithBouncyCastle(string input, string output, X509Certificate2 cert, SecureString pin)
        {
            Org.BouncyCastle.X509.X509Certificate[] chain = Utils.GetChain(cert);
            ICrlClient[] crlList = { new CrlClientOnline() };
            IOcspClient ocsp = new OcspClientBouncyCastle();
            ITSAClient tsa = new TSAClientBouncyCastle(CertificateUtil.GetTSAURL(chain[0]) ?? Utils.TSA_URL);
            bool append = Utils.HasSignature(input);
            PdfReader reader = new PdfReader(input);
            PdfStamper stamper = PdfStamper.CreateSignature(reader, new FileStream(output, FileMode.Create), '\0', null, append);
            IExternalSignature signature = new BouncyCastleX509CertificateSignaturePIN(cert, "SHA-256", pin);
            MakeSignature.SignDetached(stamper.SignatureAppearance, signature, chain, crlList, ocsp, tsa, Utils.EstimateSignatureSize(chain, crlList, ocsp, tsa), CryptoStandard.CMS);
            reader.Close();
            return true;
        }
    }
}
