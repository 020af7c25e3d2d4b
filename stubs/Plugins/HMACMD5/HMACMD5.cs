// Stand-in for xBrainLab's HMACMD5 (written for this project): HMAC-MD5 delegating to System.Security.Cryptography.HMACMD5.
namespace xBrainLab.Security.Cryptography
{
    public class HMACMD5
    {
        readonly byte[] key;

        public HMACMD5(byte[] key) { this.key = (byte[])key.Clone(); }

        /// <summary>The 16-byte HMAC-MD5 of buffer under the key.</summary>
        public byte[] ComputeHash(byte[] buffer)
        {
            using (var hmac = new System.Security.Cryptography.HMACMD5(key)) return hmac.ComputeHash(buffer);
        }
    }
}
