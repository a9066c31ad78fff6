// Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, which throws
// PlatformNotSupportedException on Mono. Compiled into NetDataLib, where it takes the place of
// the framework type (warning CS0436). It builds and signs the certificate with Mono.Security.
using System.Collections.ObjectModel;
using Mono.Security;
using Mono.Security.X509;

namespace System.Security.Cryptography.X509Certificates
{
    internal sealed class CertificateRequest
    {
        private readonly string mSubjectName;
        private readonly RSA mKey;
        private readonly HashAlgorithmName mHashAlgorithm;

        /// <summary>
        /// Signs with PKCS#1 v1.5 padding only.
        /// </summary>
        public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (subjectName == null)
            {
                throw new ArgumentNullException(nameof(subjectName));
            }
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            // Only PKCS#1 v1.5 padding is accepted here; the framework's CertificateRequest also
            // signs with PSS, where this stub throws NotSupportedException.
            if (padding != RSASignaturePadding.Pkcs1)
            {
                throw new NotSupportedException("Only PKCS#1 v1.5 padding is supported");
            }
            mSubjectName = subjectName;
            mKey = key;
            mHashAlgorithm = hashAlgorithm;
        }

        public Collection<X509Extension> CertificateExtensions { get; } = new Collection<X509Extension>();

        /// <summary>
        /// A version 3 certificate that its own key signs, returned with that private key.
        /// </summary>
        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            // Unlike the framework's CreateSelfSigned, which throws ArgumentException when
            // notAfter is earlier than notBefore, this stub makes no check of the dates.
            byte[] tSerialNumber = new byte[16];
            using (var tRandom = RandomNumberGenerator.Create())
            {
                tRandom.GetBytes(tSerialNumber);
            }
            tSerialNumber[0] &= 0x7F;

            var tBuilder = new X509CertificateBuilder(3)
            {
                SerialNumber = tSerialNumber,
                IssuerName = mSubjectName,
                SubjectName = mSubjectName,
                NotBefore = notBefore.UtcDateTime,
                NotAfter = notAfter.UtcDateTime,
                SubjectPublicKey = mKey,
                Hash = mHashAlgorithm.Name
            };
            foreach (X509Extension tExtension in CertificateExtensions)
            {
                var tAsn1 = new ASN1(0x30);
                tAsn1.Add(ASN1Convert.FromOid(tExtension.Oid.Value));
                if (tExtension.Critical)
                {
                    tAsn1.Add(new ASN1(0x01, new byte[] { 0xFF }));
                }
                tAsn1.Add(new ASN1(0x04, tExtension.RawData));
                tBuilder.Extensions.Add(new Mono.Security.X509.X509Extension(tAsn1));
            }

            string tTransportPassword = Guid.NewGuid().ToString();
            var tPkcs12 = new PKCS12 { Password = tTransportPassword };
            tPkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(tBuilder.Sign(mKey)));
            tPkcs12.AddPkcs8ShroudedKeyBag(mKey);
            return new X509Certificate2(tPkcs12.GetBytes(), tTransportPassword, X509KeyStorageFlags.Exportable);
        }
    }
}
