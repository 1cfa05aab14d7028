// Stand-in for the maker's framework: symmetric string encryption and RSA with a public key.
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Alnedex.Security
{
    /// <summary>
    /// AES over UTF-8 text, Base64 out. Key and IV come from the key string, so the same text
    /// and key always give the same result (stored passwords are compared encrypted).
    /// </summary>
    public class CSEncrypt : IDisposable
    {
        private readonly Aes aes = Aes.Create();

        public CSEncrypt() : this(typeof(CSEncrypt).FullName) { }

        public CSEncrypt(string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? "");
            using (SHA256 sha = SHA256.Create()) aes.Key = sha.ComputeHash(keyBytes);
            using (MD5 md5 = MD5.Create()) aes.IV = md5.ComputeHash(keyBytes);
        }

        public string Encrypt(string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (ICryptoTransform t = aes.CreateEncryptor()) return Convert.ToBase64String(t.TransformFinalBlock(plain, 0, plain.Length));
        }

        public string Decrypt(string secret)
        {
            byte[] cipher = Convert.FromBase64String(secret);
            using (ICryptoTransform t = aes.CreateDecryptor()) return Encoding.UTF8.GetString(t.TransformFinalBlock(cipher, 0, cipher.Length));
        }

        public void Dispose()
        {
            aes.Dispose();
        }
    }

    /// <summary>
    /// Applies an RSA public key to a block that was made with the private key (c^e mod n), then
    /// strips its PKCS#1 type 1 padding.
    /// </summary>
    public class RSAPrivateKeyCrypto
    {
        private readonly RSAParameters key;

        public RSAPrivateKeyCrypto(RSAParameters key)
        {
            this.key = key;
        }

        public byte[] Decrypt(byte[] data)
        {
            BigInteger n = fromBigEndian(key.Modulus);
            BigInteger m = BigInteger.ModPow(fromBigEndian(data), fromBigEndian(key.Exponent), n);
            byte[] block = m.ToByteArray();
            Array.Reverse(block);
            int start = block[0] == 0 ? 1 : 0;
            if (block[start] != 1) throw new CryptographicException("bad padding");
            int end = Array.IndexOf(block, (byte)0, start);
            if (end < 0) throw new CryptographicException("bad padding");
            byte[] result = new byte[block.Length - end - 1];
            Array.Copy(block, end + 1, result, 0, result.Length);
            return result;
        }

        private static BigInteger fromBigEndian(byte[] bytes)
        {
            byte[] little = new byte[bytes.Length + 1];
            for (int i = 0; i < bytes.Length; i++) little[i] = bytes[bytes.Length - 1 - i];
            return new BigInteger(little);
        }
    }
}
