/*
 * Prepares the environment shared by every test in the PKI collection: a temporary folder, a
 * certificate store inside it, a running PKI server with a certificate installed, and Utils
 * pointed at that server's TSA. The constructor's order matters. The store location is set before
 * Install runs, and the server is started before its URL is handed to Utils. The helpers give file
 * paths, the PIN, the stored certificate and a full signing run that other tests use as signed
 * input.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using fendaLin.Applications.SigningCore;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Pki;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the PKI stand-in on a free port of 127.0.0.1 with Mono's certificate store in a new
    /// XDG_CONFIG_HOME, and points Utils' TSA at it.
    /// </summary>
    public class PkiFixture
    {
        public readonly PkiServer Pki;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public PkiFixture()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // that PkiServer can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Pki = new PkiServer(port);
            Pki.Start();
            Pki.Install();
            Utils.TSA_URL = Pki.BaseUrl + "tsa";
        }

        public static string Data(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        public string Output(string name)
        {
            return Path.Combine(Folder, name);
        }

        public static SecureString Pin()
        {
            SecureString pin = new SecureString();
            foreach (char c in "1234")
                pin.AppendChar(c);
            return pin;
        }

        public X509Certificate2 StoreCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Takes the first certificate of the user's personal store, which the tests expect to
            // be the one Install put there.
            X509Certificate2 cert = store.Certificates[0];
            store.Close();
            return cert;
        }

        /// <summary>
        /// Signs as a caller of BouncyCastleX509CertificateSignaturePIN does: the store's certificate,
        /// its chain, and the stand-in's OCSP responder and TSA.
        /// </summary>
        public string SignWithBouncyCastle(string input, string output)
        {
            X509Certificate2 cert = StoreCertificate();
            Org.BouncyCastle.X509.X509Certificate[] chain = Utils.GetChain(cert);
            IOcspClient ocsp = new OcspClientBouncyCastle();
            ITSAClient tsa = new TSAClientBouncyCastle(Utils.TSA_URL);
            PdfReader reader = new PdfReader(input);
            PdfStamper stamper = PdfStamper.CreateSignature(reader, new FileStream(output, FileMode.Create), '\0', null, false);
            IExternalSignature signature = new BouncyCastleX509CertificateSignaturePIN(cert, "SHA-256", Pin());
            // No CRL clients are passed, and the size estimate uses the same OCSP and TSA clients,
            // so it leaves room for their data.
            MakeSignature.SignDetached(stamper.SignatureAppearance, signature, chain, null, ocsp, tsa, Utils.EstimateSignatureSize(chain, new ICrlClient[0], ocsp, tsa), CryptoStandard.CMS);
            // SignDetached has already closed the output stream, so only the reader is left to
            // close.
            reader.Close();
            return output;
        }
    }

    /// <summary>
    /// Ties the name "PKI" to PkiFixture, so xUnit builds a single fixture for all classes in that
    /// collection and runs them one after another.
    /// </summary>
    [CollectionDefinition("PKI")]
    public class PkiCollection : ICollectionFixture<PkiFixture>
    {
    }
}
