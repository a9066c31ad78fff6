/*
 * Creates self-signed RSA certificates on a CNG key and either keeps them in memory or saves them
 * as a PFX file. GenerateCertificate builds the key and the certificate.
 * GenerateSelfSignedCertificate reloads that result from PFX bytes and caches it in the static
 * cert field, which GetCertificate fills lazily with the defaults. The static cert and rsa fields
 * are shared by all callers and are released by CleanupCertificates.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;

namespace NetDataLib
{
    public static class CertificateHelper
    {
        // Default parameters
        private const int DEFAULT_KEY_SIZE = 2048;
        private const int DEFAULT_VALID_DAYS = 30;
        private const string DEFAULT_SUBJECT = "CN=RiServerCertificate";
        private const string DEFAULT_PASSWORD = "<certificate-password>";

        public const string RI_SERVER_CERTIFICATE_SUBJECT = "RiServerCertificate";

        // Keep references to cleanup later
        private static X509Certificate2 cert;
        /// <summary>
        /// Holds the RSA wrapper from the latest GenerateCertificate call so that
        /// CleanupCertificates can dispose it.
        /// </summary>
        private static RSACng rsa;
                

        /// <summary>
        /// A null subjectName falls back to DEFAULT_SUBJECT. Reloading the PFX with MachineKeySet
        /// and Exportable gives an instance whose private key lives in the machine key set and can
        /// be exported again. That instance replaces the cached cert.
        /// </summary>
        public static X509Certificate2 GenerateSelfSignedCertificate(string subjectName, string password, int keySize = DEFAULT_KEY_SIZE, int validDays = DEFAULT_VALID_DAYS)
        {
            var originalCert = GenerateCertificate(subjectName ?? DEFAULT_SUBJECT, keySize, validDays);
            cert = new X509Certificate2(
                originalCert.Export(X509ContentType.Pfx, password),
                password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                        

            // Rerelease original and keep ours.
            originalCert.Dispose();

            return cert;
        }


        /// <summary>
        /// The first call builds a 2048-bit, 30-day certificate for CN=RiServerCertificate. Later
        /// calls return the cached instance.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {
            if( cert == null )
            {
                cert = GenerateSelfSignedCertificate(DEFAULT_SUBJECT, DEFAULT_PASSWORD, DEFAULT_KEY_SIZE, DEFAULT_VALID_DAYS);
            }

            return cert;
        }

        /// <summary>
        /// Gives &lt;ConfigFolder&gt;/ri_app/certificate.pfx and creates the ri_app folder on the
        /// way, so callers can write the file directly.
        /// </summary>
        public static string GetCertificatePath()
        {
            // Get system application support dictionary
            ConfigStore lConfigStore = new ConfigStore();            
            string lBaseFolder = lConfigStore.Build<IBaseFolders>().ConfigFolder;

            string lFolder = Path.Combine(lBaseFolder, "ri_app");
            string lFileName = Path.Combine(lFolder, "certificate.pfx");

            // Create support folder if it doesn't exists.
            if (!Directory.Exists(lFolder))
            {
                Directory.CreateDirectory(lFolder);
            }

            return lFileName;
        }

        /// <summary>
        /// Overwrites any existing file. Here subjectName gets no default and the cached cert is
        /// left untouched. Any failure is reported as WARNING_ERROR and turned into false.
        /// </summary>
        public static bool GenerateAndSaveSelfSignedCertificate(string subjectName, string password, int keySize = DEFAULT_KEY_SIZE, int validDays = DEFAULT_VALID_DAYS)
        {
            try
            {

                var originalCert = GenerateCertificate(subjectName, keySize, validDays);

                var certBytes = originalCert.Export(X509ContentType.Pfx, password);
                File.WriteAllBytes(GetCertificatePath(), certBytes);

                return true;
            }
            catch (Exception ex)
            {
                ClientWarningManager.@get().reportError(ClientWarningManager.warning_enum.WARNING_ERROR, string.Format("Error in {0}: {1}", "GenerateAndSaveSelfSignedCertificate", ex));
                return false;
            }
        }

        public static void CleanupCertificates()
        {
            if( cert != null )
            {
                cert.Dispose();
            }
            if( rsa != null )
            {
                rsa.Dispose();
            }
        }
        /// <summary>
        /// Plaintext export must be allowed for the PFX export done by both callers. The Length
        /// property takes keySize as the four bytes of an int in machine byte order, so the default
        /// yields a 2048-bit key.
        /// </summary>
        private static X509Certificate2 GenerateCertificate(string subjectName, int keySize, int validDays)
        {
            var cngParams = new CngKeyCreationParameters()
            {
                ExportPolicy = CngExportPolicies.AllowPlaintextExport,
                KeyUsage = CngKeyUsages.AllUsages,
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider
            };
            cngParams.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(keySize), CngPropertyOptions.None));

            // A null key name makes CngKey.Create produce an ephemeral, unnamed key.
            var rsaKey = CngKey.Create(CngAlgorithm.Rsa, null, cngParams);
            // And I have to re-open as RSA
            rsa = new RSACng(rsaKey);

            var request = new CertificateRequest(
                subjectName,
                rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            request.CertificateExtensions.Add(
                new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false)
                );

            // Valid from now for validDays days.
            return request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(validDays));
        }


    }
}
