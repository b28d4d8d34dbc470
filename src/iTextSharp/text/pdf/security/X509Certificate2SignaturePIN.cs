/*
 * Produces signatures over a message with the certificate's private key, reopening that key's CSP
 * container with a supplied PIN so the provider gets the password directly. The constructor checks
 * the key type and normalizes the digest name once. Sign then rebuilds the container parameters
 * from the key's container info on every call. The two getters report the fixed digest and key
 * type to the caller that embeds the signature.
 */
#region

using System;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using fendaLin.Applications.SigningCore;

#endregion

namespace iTextSharp.text.pdf.security {
    public class X509Certificate2SignaturePIN : IExternalSignature {
        private readonly X509Certificate2 certificate;
        private readonly string hashAlgorithm;
        /// <summary>
        /// An empty PIN is passed to the provider as null rather than as an empty password.
        /// </summary>
        private readonly SecureString keyPassword;
        private readonly string encryptionAlgorithm;

        public X509Certificate2SignaturePIN(X509Certificate2 certificate, string hashAlgorithm, SecureString keyPassword) {
            if (!certificate.HasPrivateKey)
                throw new ArgumentException("No private key.");

            this.certificate = certificate;
            // The requested name is mapped to an allowed digest and back to its canonical name
            // once, so RSA signing and GetHashAlgorithm always use the same name.
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(hashAlgorithm));

            // Only CryptoAPI RSA or DSA provider keys are accepted, so any other key type fails
            // here at construction rather than later in Sign.
            if (certificate.PrivateKey is RSACryptoServiceProvider) {
                encryptionAlgorithm = "RSA";
            }
            else if (certificate.PrivateKey is DSACryptoServiceProvider) {
                encryptionAlgorithm = "DSA";
                // The DSA provider signs with SHA-1 only, so that is the digest reported for it.
                this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests("SHA-1"));
            }
            else
                throw new ArgumentException("Unknown encryption algorithm " + certificate.PrivateKey);
            this.keyPassword = keyPassword;
        }

        #region IExternalSignature Members
        public virtual byte[] Sign(byte[] message) {
            if (certificate.PrivateKey is RSACryptoServiceProvider) {
                // The certificate keeps this key object for later calls, so it is not disposed here.
                var rsa = (RSACryptoServiceProvider) certificate.PrivateKey;
                // The new provider targets the same provider type, provider name and container
                // as the certificate's key, so it opens that existing key with the PIN
                // attached.
                var parms = new CspParameters(rsa.CspKeyContainerInfo.ProviderType,
                                              rsa.CspKeyContainerInfo.ProviderName,
                                              rsa.CspKeyContainerInfo.KeyContainerName);
                parms.CryptoKeySecurity = new CryptoKeySecurity();
                // This keeps the key slot the certificate uses, since one container can hold
                // both a signature key and an exchange key.
                parms.KeyNumber = (int) (rsa.CspKeyContainerInfo.KeyNumber == KeyNumber.Signature
                                             ? KeyNumber.Signature
                                             : KeyNumber.Exchange);
                // UseExistingKey makes construction fail, instead of generating a fresh key,
                // when the container cannot be found.
                parms.Flags = CspProviderFlags.UseExistingKey;
                if (keyPassword.Length == 0)
                    parms.KeyPassword = null;
                else
                    parms.KeyPassword = keyPassword;
                // canAddKey becomes true only once the PIN-bearing provider has opened, which
                // separates a failure while opening from a failure while signing.
                var canAddKey = false;
                try {
                    using (
                        var mycsp = new RSACryptoServiceProvider(parms)
                            ) {
                        canAddKey = true;
                        return mycsp.SignData(message, hashAlgorithm);
                    }
                }
                catch (CryptographicException e) {
                    // Only a failure while opening with this exact error code retries with the
                    // certificate's own key object, without the PIN; every other failure is
                    // rethrown.
                    if (!canAddKey && Utils.GetErrorCode(e) == Utils.NTE_BAD_TYPE)
                        return rsa.SignData(message, hashAlgorithm);
                    throw e;
                }
            }
            // This is reached only for DSA, because the constructor rejected other key types and
            // the RSA branch always returns or throws.
            // Its key object is not disposed either; the block keeps its names apart from the RSA
            // branch's.
            {
                var dsa = (DSACryptoServiceProvider) certificate.PrivateKey;
                var parms = new CspParameters(dsa.CspKeyContainerInfo.ProviderType,
                                              dsa.CspKeyContainerInfo.ProviderName,
                                              dsa.CspKeyContainerInfo.KeyContainerName);
                parms.CryptoKeySecurity = new CryptoKeySecurity();
                parms.KeyNumber = (int)(dsa.CspKeyContainerInfo.KeyNumber == KeyNumber.Signature ? KeyNumber.Signature : KeyNumber.Exchange);
                parms.Flags = CspProviderFlags.UseExistingKey;
                if (keyPassword.Length == 0)
                    parms.KeyPassword = null;
                else
                    parms.KeyPassword = keyPassword;

                using (var mycsp = new DSACryptoServiceProvider(parms)) {
                    return mycsp.SignData(message);
                }
            }
        }

        public virtual String GetHashAlgorithm() {
            return hashAlgorithm;
        }

        public virtual String GetEncryptionAlgorithm() {
            return encryptionAlgorithm;
        }
        #endregion
    }
}
