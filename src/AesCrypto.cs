/*
 * Derives keys from a passphrase with PBKDF2-SHA256, encrypts and decrypts UTF-8 text with AES-256
 * in CBC mode with PKCS7 padding, and computes and checks an HMAC-SHA256 tag over plaintext. Each
 * method gets its key through DeriveKey. EncryptScript draws a fresh salt and IV and returns them
 * through out parameters, so the caller must store them and pass the same pair to DecryptScript.
 * The tag key uses a fixed salt, so it depends only on the passphrase.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SecureScripting
{
    public class AesCrypto
    {
        /// <summary>
        /// 256 bits equals the 32 bytes DeriveKey returns, so the Key assigned after this setting
        /// fits it.
        /// </summary>
        private const int KeySize = 256;
        private const int BlockSize = 128;
        private const int Pbkdf2Iterations = 100000;
        private const int HmacKeySize = 32;

        /// <summary>
        /// Returns 32 bytes that serve as both HMAC key and AES-256 key; the same passphrase and
        /// salt always yield the same bytes.
        /// </summary>
        public byte[] DeriveKey(string passphrase, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(passphrase, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
            {
                return kdf.GetBytes(HmacKeySize);
            }
        }

        public byte[] GenerateHmac(string script, string passphrase)
        {
            // With a constant salt, every file protected by one passphrase shares one tag key, and
            // no salt needs storing for it.
            var hmacKey = DeriveKey(passphrase, Encoding.UTF8.GetBytes("hmac-salt"));

            using (var hmac = new HMACSHA256(hmacKey))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(script));
            }
        }

        public bool VerifyHmac(string script, byte[] hmac, string passphrase)
        {
            var computedHmac = GenerateHmac(script, passphrase);
            // A tag of another length, such as 16 bytes against the 32-byte SHA-256 output, fails
            // here before any byte is compared.
            if (hmac.Length != computedHmac.Length)
                return false;

            for (int i = 0; i < hmac.Length; i++)
            {
                if (hmac[i] != computedHmac[i])
                    return false;
            }

            return true;
        }

        public byte[] EncryptScript(string script, string passphrase, out byte[] salt, out byte[] iv)
        {
            salt = new byte[16];
            iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }

            // The key depends on the fresh salt, so encrypting the same script twice gives
            // different ciphertext.
            byte[] key = DeriveKey(passphrase, salt);

            using (var aes = Aes.Create())
            {
                aes.KeySize = KeySize;
                aes.BlockSize = BlockSize;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (var ms = new MemoryStream())
                {
                    // Disposing the CryptoStream flushes the final padded block into ms, which is
                    // why ToArray runs after this block; a 20-byte script becomes 32 bytes, and a
                    // 32-byte one becomes 48.
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] scriptBytes = Encoding.UTF8.GetBytes(script);
                        cs.Write(scriptBytes, 0, scriptBytes.Length);
                    }

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// A wrong passphrase or altered bytes usually throw CryptographicException at the padding
        /// check when the stream is disposed.
        /// </summary>
        public string DecryptScript(byte[] encryptedScript, string passphrase, byte[] salt, byte[] iv)
        {
            byte[] key = DeriveKey(passphrase, salt);

            using (var aes = Aes.Create())
            {
                aes.KeySize = KeySize;
                aes.BlockSize = BlockSize;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(encryptedScript, 0, encryptedScript.Length);
                    }

                    // Decoded as UTF-8 to match the encoding EncryptScript used.
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }
    }
}
