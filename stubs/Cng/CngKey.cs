// Stand-in for Windows CNG's System.Security.Cryptography.CngKey, which Mono lacks (CngKey.Create
// throws NotImplementedException there). Compiled into NetDataLib, where it takes the place of
// the framework type (warning CS0436). It makes RSA keys only, in memory. A key whose D, DP, DQ
// or InverseQ begins with a zero byte is made again: Mono's X509Certificate2 PFX import drops
// such a private key without an error.
namespace System.Security.Cryptography
{
    internal sealed class CngKey
    {
        private CngKey(RSA aRsa)
        {
            Rsa = aRsa;
        }

        /// <summary>
        /// The key itself.
        /// </summary>
        internal RSA Rsa { get; }

        /// <summary>
        /// Makes an RSA key of the size in bits in the "Length" property; the name is not used.
        /// </summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (algorithm != CngAlgorithm.Rsa)
            {
                throw new NotSupportedException("Only RSA keys are made: " + algorithm);
            }
            int tKeySize = 2048;
            foreach (CngProperty tProperty in creationParameters.Parameters)
            {
                if (tProperty.Name == "Length")
                {
                    tKeySize = BitConverter.ToInt32(tProperty.GetValue(), 0);
                }
            }
            var tRsa = new RSACryptoServiceProvider(tKeySize);
            RSAParameters tParts = tRsa.ExportParameters(true);
            while (tParts.D[0] == 0 || tParts.DP[0] == 0 || tParts.DQ[0] == 0 || tParts.InverseQ[0] == 0)
            {
                tRsa.Dispose();
                tRsa = new RSACryptoServiceProvider(tKeySize);
                tParts = tRsa.ExportParameters(true);
            }
            return new CngKey(tRsa);
        }
    }
}
