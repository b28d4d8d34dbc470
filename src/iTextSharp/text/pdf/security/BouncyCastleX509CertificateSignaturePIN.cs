/*
 * Implements iTextSharp's IExternalSignature by signing with a Windows certificate's private key
 * through BouncyCastle. The constructor normalises the digest name and labels the key RSA or DSA
 * from its CSP type. Sign exports the RSA private parameters and runs BouncyCastle's
 * "<digest>withRSA" signer over the message.
 */
using System;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Digests;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security;
using fendaLin.Applications.SigningCore;



namespace iTextSharp.text.pdf.security
{
	public class BouncyCastleX509CertificateSignaturePIN : IExternalSignature
	{
        private X509Certificate2 certificate;
        private string hashAlgorithm;
        private string encryptionAlgorithm;

        private SecureString keyPassword;

        public BouncyCastleX509CertificateSignaturePIN(X509Certificate2 certificate, string hashAlgorithm, SecureString keyPassword)
        {
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException("No private key.");
            }

            this.certificate = certificate;
            // GetAllowedDigests maps a name to its OID, and GetDigest maps it back to the
            // canonical name, so spellings such as "SHA256" become "SHA-256".
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(hashAlgorithm));

            // Only CSP-backed RSA or DSA keys are accepted; any other key type throws here.
            if (certificate.PrivateKey is RSACryptoServiceProvider)
            {
                encryptionAlgorithm = "RSA";
            }
            else if (certificate.PrivateKey is DSACryptoServiceProvider)
            {
                encryptionAlgorithm = "DSA";
            }
            else
            {
                throw new ArgumentException("Unknown encryption algorithm " + certificate.PrivateKey);
            }

            this.keyPassword = keyPassword;
            
        }

        public virtual byte[] Sign(byte[] message)
        {

            Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters PrivKey = null;

            Org.BouncyCastle.X509.X509CertificateParser parser =new Org.BouncyCastle.X509.X509CertificateParser();
            parser.ReadCertificate(this.certificate.GetRawCertData());

            if (certificate.HasPrivateKey && certificate.PrivateKey is RSA)
            {
                // ExportParameters(true) needs an exportable key and throws a
                // CryptographicException otherwise. Only the modulus and private exponent are
                // used.
                RSAParameters parameters = ((RSACryptoServiceProvider) certificate.PrivateKey).ExportParameters(true);
                PrivKey = new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(true, new Org.BouncyCastle.Math.BigInteger(1, parameters.Modulus), 
                    new Org.BouncyCastle.Math.BigInteger(1, parameters.D));
            }
            else
            {
                throw new System.Exception("boom!");
            }
                                                    

            // For example "SHA-256withRSA". The signer hashes the message itself and produces a
            // PKCS#1 v1.5 signature.
            ISigner signer = SignerUtilities.GetSigner(hashAlgorithm + "withRSA");
            signer.Init(true, PrivKey);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
	    }

	    public virtual string GetHashAlgorithm()
	    {
	        return hashAlgorithm;
	    }

	    public virtual string GetEncryptionAlgorithm()
	    {
	        return encryptionAlgorithm;
	    }


	    public class RsaSha1Signing
	    {
	        Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters MakeKey(String modulusHexString, String exponentHexString, bool isPrivateKey)
	        {
	            Org.BouncyCastle.Math.BigInteger modulus = new Org.BouncyCastle.Math.BigInteger(modulusHexString, 16);
	            Org.BouncyCastle.Math.BigInteger exponent = new Org.BouncyCastle.Math.BigInteger(exponentHexString, 16);
	            return new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(isPrivateKey, modulus, exponent);
	        }
	    }


    }
}
