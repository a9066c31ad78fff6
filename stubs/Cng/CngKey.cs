// Stand-in for Windows CNG's System.Security.Cryptography.CngKey, which Mono lacks (CngKey.Create
// throws NotImplementedException there). Compiled into NetDataLib, where it takes the place of
// the framework type (warning CS0436). It makes RSA keys only, in memory.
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
            return new CngKey(new RSACryptoServiceProvider(tKeySize));
        }
    }
}
