// Stand-in for the iTextSharp 5 revocation and timestamp clients that the library calls: they ask,
// over HTTP, the servers that a certificate names or that they are given, with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public interface ICrlClient
    {
        ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url);
    }

    public interface IOcspClient
    {
        byte[] GetEncoded(X509Certificate checkCert, X509Certificate rootCert, string url);
    }

    public interface ITSAClient
    {
        int GetTokenSizeEstimate();

        IDigest GetMessageDigest();

        byte[] GetTimeStampToken(byte[] imprint);
    }

    /// <summary>
    /// Downloads the CRL at url, or at the certificate's CRL distribution point; null when neither
    /// names one.
    /// </summary>
    public class CrlClientOnline : ICrlClient
    {
        public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url)
        {
            if (url == null)
                url = CertificateUtil.GetCRLURL(checkCert);
            if (url == null)
                return null;
            return new List<byte[]> { Http.Send(url, null, null) };
        }
    }

    /// <summary>
    /// Asks the OCSP responder at url, or the one in the certificate's AIA extension, about
    /// checkCert issued by rootCert, and returns the basic OCSP response; null without responder or
    /// issuer.
    /// </summary>
    public class OcspClientBouncyCastle : IOcspClient
    {
        public byte[] GetEncoded(X509Certificate checkCert, X509Certificate rootCert, string url)
        {
            if (url == null)
                url = CertificateUtil.GetOCSPURL(checkCert);
            if (url == null || rootCert == null)
                return null;
            OcspReqGenerator request = new OcspReqGenerator();
            request.AddRequest(new CertificateID(new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1), rootCert, checkCert.SerialNumber));
            OcspResp response = new OcspResp(Http.Send(url, request.Generate().GetEncoded(), "application/ocsp-request"));
            if (response.Status != OcspRespStatus.Successful)
                throw new IOException("OCSP responder " + url + " answered status " + response.Status);
            return ((BasicOcspResp)response.GetResponseObject()).GetEncoded();
        }

        /// <summary>
        /// The OCSPResponse, status successful, that holds a basic OCSP response.
        /// </summary>
        internal static byte[] Response(byte[] basicResponse)
        {
            return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, new BasicOcspResp(BasicOcspResponse.GetInstance(basicResponse))).GetEncoded();
        }
    }

    /// <summary>
    /// An RFC 3161 client over HTTP. It digests with SHA-1, the only imprint that LGPLv2.Core
    /// checks a signature's timestamp with.
    /// </summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string url;

        public TSAClientBouncyCastle(string url)
        {
            this.url = url;
        }

        public int GetTokenSizeEstimate()
        {
            return 4096;
        }

        public IDigest GetMessageDigest()
        {
            return DigestUtilities.GetDigest("SHA-1");
        }

        public byte[] GetTimeStampToken(byte[] imprint)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            TimeStampRequest request = generator.Generate(TspAlgorithms.Sha1, imprint, BigInteger.ValueOf(DateTime.Now.Ticks));
            TimeStampResponse response = new TimeStampResponse(Http.Send(url, request.GetEncoded(), "application/timestamp-query"));
            response.Validate(request);
            if (response.TimeStampToken == null)
                throw new IOException("TSA " + url + " failed: " + response.GetStatusString());
            return response.TimeStampToken.GetEncoded();
        }
    }

    internal static class Http
    {
        /// <summary>
        /// A GET when request is null, else a POST of request with that content type.
        /// </summary>
        internal static byte[] Send(string url, byte[] request, string contentType)
        {
            using (WebClient client = new WebClient())
            {
                if (request == null)
                    return client.DownloadData(url);
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                return client.UploadData(url, request);
            }
        }
    }
}
