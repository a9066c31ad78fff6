// Stand-in for Windows CNG's System.Security.Cryptography.RSACng, which Mono lacks (it throws
// NotImplementedException there). Compiled into NetDataLib, where it takes the place of the
// framework type (warning CS0436). Every operation is handed on to the RSA of its CngKey.
namespace System.Security.Cryptography
{
    internal sealed class RSACng : RSA
    {
        private readonly RSA mRsa;

        public RSACng(CngKey key)
        {
            mRsa = key.Rsa;
            LegalKeySizesValue = mRsa.LegalKeySizes;
            KeySizeValue = mRsa.KeySize;
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            return mRsa.ExportParameters(includePrivateParameters);
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            mRsa.ImportParameters(parameters);
            KeySizeValue = mRsa.KeySize;
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return mRsa.Encrypt(data, padding);
        }

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return mRsa.Decrypt(data, padding);
        }

        public override byte[] EncryptValue(byte[] rgb)
        {
            return mRsa.EncryptValue(rgb);
        }

        public override byte[] DecryptValue(byte[] rgb)
        {
            return mRsa.DecryptValue(rgb);
        }

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            return mRsa.SignHash(hash, hashAlgorithm, padding);
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            return mRsa.VerifyHash(hash, signature, hashAlgorithm, padding);
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using (HashAlgorithm tHash = HashAlgorithm.Create(hashAlgorithm.Name))
            {
                return tHash.ComputeHash(data, offset, count);
            }
        }

        protected override byte[] HashData(IO.Stream data, HashAlgorithmName hashAlgorithm)
        {
            using (HashAlgorithm tHash = HashAlgorithm.Create(hashAlgorithm.Name))
            {
                return tHash.ComputeHash(data);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // This disposes the RSA held by the CngKey given to the constructor, so that key
                // is unusable afterwards; the framework's RSACng works on a duplicate of the key's
                // handle.
                mRsa.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
