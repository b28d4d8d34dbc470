// Stand-in for the card PKI's servers, which can't be reached here: a test CA with its timestamp
// authority (RFC 3161), OCSP responder and CRL, served over HTTP on 127.0.0.1, and a signer
// certificate whose AIA, CRL distribution point and time-stamp URL extension point at them. Install
// puts the signer with its key and the CA into Mono's certificate stores.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509V2CrlGenerator = Org.BouncyCastle.X509.X509V2CrlGenerator;
using X509V3CertificateGenerator = Org.BouncyCastle.X509.X509V3CertificateGenerator;

namespace Pki
{
    /// <summary>
    /// Issues a CA, a TSA and a signer certificate in the constructor, each signed with the CA key,
    /// so the three share that key and the BaseUrl that their extensions point at. Start must run
    /// before anything asks a service: it opens the listener and hands each request, on one
    /// background thread, to Answer, which picks the timestamp, OCSP or CRL reply by URL path alone
    /// and ignores the HTTP method. A request that fails gets status 400, and the exception is
    /// written to standard error. Install is independent of Start and writes the signer, with its
    /// private key, and the CA into the current user's stores. Timestamp serial numbers continue
    /// from the shared counter, so the first token gets 4.
    /// </summary>
    public class PkiServer
    {
        public const string PASSWORD = "stand-in";

        public readonly string BaseUrl;
        public readonly X509Certificate Ca;
        public readonly X509Certificate Tsa;
        public readonly X509Certificate Signer;

        private readonly AsymmetricCipherKeyPair caKey = NewKey();
        private readonly AsymmetricCipherKeyPair tsaKey = NewKey();
        private readonly AsymmetricCipherKeyPair signerKey = NewStoreKey();
        private readonly HttpListener listener = new HttpListener();
        private long serial = 3;

        public PkiServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";

            X509V3CertificateGenerator ca = Template(1, "CN=Stand-in CA", caKey.Public);
            ca.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            ca.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            Ca = Issue(ca);

            X509V3CertificateGenerator tsa = Template(2, "CN=Stand-in TSA", tsaKey.Public);
            tsa.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            Tsa = Issue(tsa);

            X509V3CertificateGenerator signer = Template(3, "CN=Stand-in Signer", signerKey.Public);
            signer.AddExtension("1.2.840.113583.1.1.9.1", false, new DerSequence(new DerInteger(1), Uri("tsa")));
            Signer = Issue(signer);
        }

        public static void Main(string[] args)
        {
            PkiServer pki = new PkiServer(args.Length > 0 ? int.Parse(args[0]) : 8777);
            pki.Start();
            pki.Install();
            Console.WriteLine("PKI stand-in at {0} (tsa, ocsp, crl); {1} is in the store", pki.BaseUrl, pki.Signer.SubjectDN);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Puts the signer with its private key into CurrentUser "My" and the CA into "Trust"; Mono
        /// keeps them under XDG_CONFIG_HOME, and only its certmgr stores the key.
        /// </summary>
        public void Install()
        {
            Pkcs12Store pkcs12 = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
            pkcs12.SetKeyEntry("signer", new AsymmetricKeyEntry(signerKey.Private), new[] { new X509CertificateEntry(Signer) });
            string pfx = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            using (FileStream fs = File.Create(pfx))
                pkcs12.Save(fs, PASSWORD.ToCharArray(), new SecureRandom());
            using (Process certmgr = Process.Start(new ProcessStartInfo("certmgr", "-importKey -c -p " + PASSWORD + " My " + pfx) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                certmgr.StandardOutput.ReadToEnd();
                certmgr.WaitForExit();
            }
            File.Delete(pfx);
            AddToStore(StoreName.My, Signer);
            AddToStore(StoreName.Root, Ca);
        }

        private static void AddToStore(StoreName name, X509Certificate certificate)
        {
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(certificate.GetEncoded()));
            store.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    MemoryStream request = new MemoryStream();
                    context.Request.InputStream.CopyTo(request);
                    byte[] answer = Answer(context.Request.Url.AbsolutePath, request.ToArray());
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        private byte[] Answer(string path, byte[] request)
        {
            if (path == "/tsa")
                return Timestamp(new TimeStampRequest(request));
            if (path == "/ocsp")
                return Ocsp(new OcspReq(request));
            if (path == "/crl")
                return Crl();
            throw new ArgumentException("No service at " + path);
        }

        /// <summary>
        /// A token over the imprint of the request, signed by the TSA, holding the TSA and the CA.
        /// </summary>
        private byte[] Timestamp(TimeStampRequest request)
        {
            TimeStampTokenGenerator token = new TimeStampTokenGenerator(tsaKey.Private, Tsa, NistObjectIdentifiers.IdSha256.Id, "2.999.1");
            token.SetCertificates(CollectionUtilities.CreateStore(new[] { Tsa, Ca }));
            TimeStampResponseGenerator response = new TimeStampResponseGenerator(token, TspAlgorithms.Allowed);
            return response.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
        }

        /// <summary>
        /// Answers each certificate asked about as good, in a response signed by the CA; this CA
        /// revokes nothing.
        /// </summary>
        private byte[] Ocsp(OcspReq request)
        {
            BasicOcspRespGenerator basic = new BasicOcspRespGenerator(new RespID(Ca.SubjectDN));
            foreach (Req r in request.GetRequestList())
                basic.AddResponse(r.GetCertID(), CertificateStatus.Good);
            BasicOcspResp signed = basic.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private), new[] { Ca }, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, signed).GetEncoded();
        }

        private byte[] Crl()
        {
            X509V2CrlGenerator crl = new X509V2CrlGenerator();
            crl.SetIssuerDN(Ca.SubjectDN);
            crl.SetThisUpdate(DateTime.UtcNow);
            crl.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            return crl.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private)).GetEncoded();
        }

        /// <summary>
        /// A certificate issued by the CA; all but the CA's own name the OCSP responder and the CRL.
        /// </summary>
        private X509V3CertificateGenerator Template(long number, string subject, AsymmetricKeyParameter publicKey)
        {
            X509V3CertificateGenerator certificate = new X509V3CertificateGenerator();
            certificate.SetSerialNumber(BigInteger.ValueOf(number));
            certificate.SetIssuerDN(new X509Name("CN=Stand-in CA"));
            certificate.SetSubjectDN(new X509Name(subject));
            certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificate.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificate.SetPublicKey(publicKey);
            if (number > 1)
            {
                certificate.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(X509ObjectIdentifiers.OcspAccessMethod, Uri("ocsp")));
                certificate.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(new GeneralNames(Uri("crl"))), null, null) }));
            }
            return certificate;
        }

        private X509Certificate Issue(X509V3CertificateGenerator certificate)
        {
            return certificate.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private));
        }

        private GeneralName Uri(string service)
        {
            return new GeneralName(GeneralName.UniformResourceIdentifier, BaseUrl + service);
        }

        /// <summary>
        /// A key that Mono's store gives back: Mono pads the CRT values to half the modulus and the
        /// private exponent to its whole length, then refuses a value that starts with a zero byte.
        /// </summary>
        private static AsymmetricCipherKeyPair NewStoreKey()
        {
            while (true)
            {
                AsymmetricCipherKeyPair pair = NewKey();
                RsaPrivateCrtKeyParameters key = (RsaPrivateCrtKeyParameters)pair.Private;
                if (key.DP.BitLength > 1016 && key.DQ.BitLength > 1016 && key.QInv.BitLength > 1016 && key.Exponent.BitLength > 2040)
                    return pair;
            }
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }
    }
}
