/*
 * Tests CertificateHelper's certificates: the subject, key usage and validity of a generated one,
 * the single cached certificate and its cleanup, and saving to the pfx path under the shared
 * config folder. The last test also checks that a failed save is reported through
 * ClientWarningManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using NetCommonLib;
using NetDataLib.Client;
using Xunit;

namespace NetDataLib.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void SelfSignedCertificateHasSubjectKeyUsageAndValidity()
        {
            X509Certificate2 tCert = CertificateHelper.GenerateSelfSignedCertificate("CN=Test", "secret", 1024, 7);

            Assert.Equal("CN=Test", tCert.Subject);
            Assert.True(tCert.HasPrivateKey);
            var tUsage = tCert.Extensions.OfType<X509KeyUsageExtension>().Single();
            Assert.Equal(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, tUsage.KeyUsages);
            // Seven days are requested, so the span must be 7 days within a small tolerance.
            Assert.InRange((tCert.NotAfter - tCert.NotBefore).TotalDays, 6.99, 7.01);

            // A null subject is expected to give the default subject.
            Assert.Equal("CN=RiServerCertificate", CertificateHelper.GenerateSelfSignedCertificate(null, "secret", 1024).Subject);
        }

        [Fact]
        public void GetCertificateMakesOneOnceAndCleanupDisposesIt()
        {
            X509Certificate2 tCert = CertificateHelper.GetCertificate();
            Assert.Same(tCert, CertificateHelper.GetCertificate());
            Assert.True(tCert.HasPrivateKey);
            // The cached certificate is expected to expire about 30 days from now.
            Assert.InRange((tCert.NotAfter - DateTime.Now).TotalDays, 29, 30.01);

            CertificateHelper.CleanupCertificates();
            // After cleanup the certificate's handle is expected to be reset to zero.
            Assert.Equal(IntPtr.Zero, tCert.Handle);
        }

        [Fact]
        public void SavedCertificateLoadsAndFailureIsReported()
        {
            string tPath = CertificateHelper.GetCertificatePath();
            Assert.Equal(Path.Combine(new ConfigStore().Build<IBaseFolders>().ConfigFolder, "ri_app", "certificate.pfx"), tPath);
            Assert.True(Directory.Exists(Path.GetDirectoryName(tPath)));
            // The old file is removed so that the load below reads what this save wrote.
            File.Delete(tPath);

            Assert.True(CertificateHelper.GenerateAndSaveSelfSignedCertificate("CN=Saved", "secret", 1024));
            var tLoaded = new X509Certificate2(tPath, "secret");
            Assert.Equal("CN=Saved", tLoaded.Subject);
            Assert.True(tLoaded.HasPrivateKey);

            var tWritten = new List<ExceptionData>();
            // Reports are captured in tWritten through the delegate passed to initialize.
            ClientWarningManager.get().initialize(false, null, tWritten.Add);
            ExceptionHandlingClient.sGet().ReportNetworkException();
            // After ReportNetworkException the save is expected to fail and write exactly one
            // report, whose message begins with "4:" and whose parameters name the failing method.
            Assert.False(CertificateHelper.GenerateAndSaveSelfSignedCertificate(null, "secret", 1024));
            Assert.StartsWith("4:", Assert.Single(tWritten).mMessage);
            Assert.Contains("GenerateAndSaveSelfSignedCertificate", tWritten[0].mParameters);
        }
    }
}
