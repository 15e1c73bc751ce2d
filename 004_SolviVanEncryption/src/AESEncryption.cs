/*
 * Encrypts and decrypts strings with Rijndael in CBC mode, producing and accepting Base64 text.
 * Both methods derive the key from the password with PasswordDeriveBytes. The salt they use is the
 * given salt plus a six-character moon-phase token that GetSalt reads at the moment of each call.
 * Decrypt therefore rebuilds the encryption key only when salt, IV, hash name, iterations and key
 * size all match and the phase token has not changed in between.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SolviVan.Encryption
{
    public static class AESEncryption
    {
        /// <summary>
        /// Removes spaces from the current northern-hemisphere phase name and keeps its first six
        /// characters. Every phase name is at least seven characters long without spaces, so
        /// Substring always has enough. Example: both Waxing Crescent and Waxing Gibbous give
        /// "Waxing", and Full Moon gives "FullMo".
        /// </summary>
        public static string GetSalt() => Earth.Moon.Calculate(DateTime.UtcNow, Earth.Hemispheres.Northern)
                                               .Name.Replace(" ", string.Empty).Substring(0, 6);
        public static string Encrypt(string PlainText, string Password, string Salt = "Kosher", string HashAlgorithm = "SHA1",
                                     int PasswordIterations = 3, string InitialVector = "OFRna73m*aze01xY", int KeySize = 256)
        {
            Salt += GetSalt();
            if (string.IsNullOrEmpty(PlainText))
                return string.Empty;
            byte[] InitialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
            byte[] SaltValueBytes     = Encoding.ASCII.GetBytes(Salt);
            byte[] PlainTextBytes     = Encoding.UTF8.GetBytes(PlainText);
            // KeySize is in bits, so the default 256 requests 32 derived bytes. The IV must fill
            // one 16-byte block, which the 16-character ASCII default does.
            byte[] KeyBytes = new PasswordDeriveBytes(Password, SaltValueBytes, HashAlgorithm, PasswordIterations).GetBytes(KeySize / 8);
            var SymmetricKey = new RijndaelManaged();
            SymmetricKey.Mode = CipherMode.CBC;
            byte[] CipherTextBytes = null;
            using (ICryptoTransform Encryptor = SymmetricKey.CreateEncryptor(KeyBytes, InitialVectorBytes))
            {
                using (var MemStream = new MemoryStream())
                {
                    using (var CryptoStream = new CryptoStream(MemStream, Encryptor, CryptoStreamMode.Write))
                    {
                        CryptoStream.Write(PlainTextBytes, 0, PlainTextBytes.Length);
                        // FlushFinalBlock pads and writes the last block; without it the final
                        // partial block would never reach MemStream.
                        CryptoStream.FlushFinalBlock();
                    }
                    // This runs after the CryptoStream has closed MemStream, which still works
                    // because MemoryStream allows ToArray once closed.
                    CipherTextBytes = MemStream.ToArray();
                }
            }
            SymmetricKey.Clear();
            return Convert.ToBase64String(CipherTextBytes);
        }
        public static string Decrypt(string CipherText, string Password, string Salt = "Kosher", string HashAlgorithm = "SHA1",
                                    int PasswordIterations = 3, string InitialVector = "OFRna73m*aze01xY", int KeySize = 256)
        {
            Salt += GetSalt();
            if (string.IsNullOrEmpty(CipherText))
                return string.Empty;
            byte[] InitialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
            byte[] SaltValueBytes     = Encoding.ASCII.GetBytes(Salt);
            // Input that is not valid Base64 throws FormatException here.
            byte[] CipherTextBytes    = Convert.FromBase64String(CipherText);
            byte[] KeyBytes = new PasswordDeriveBytes(Password, SaltValueBytes, HashAlgorithm, PasswordIterations).GetBytes(KeySize / 8);
            var SymmetricKey = new RijndaelManaged();
            SymmetricKey.Mode = CipherMode.CBC;
            // Padded plaintext is never longer than the ciphertext, so a buffer of the
            // ciphertext's length can hold it; ByteCount later gives the true length once padding
            // is removed.
            byte[] PlainTextBytes  = new byte[CipherTextBytes.Length];
            int    ByteCount       = 0;
            using (ICryptoTransform Decryptor = SymmetricKey.CreateDecryptor(KeyBytes, InitialVectorBytes))
            {
                using (var MemStream = new MemoryStream(CipherTextBytes))
                {
                    using (var CryptoStream = new CryptoStream(MemStream, Decryptor, CryptoStreamMode.Read))
                    {
                        // With throwOnEndOfStream set to false, ReadAtLeast keeps reading until
                        // the buffer is full or the stream ends, then returns the number of bytes
                        // read.
                        ByteCount = CryptoStream.ReadAtLeast(PlainTextBytes, PlainTextBytes.Length, false);
                    }
                }
            }
            SymmetricKey.Clear();
            return Encoding.UTF8.GetString(PlainTextBytes, 0, ByteCount);
        }
    }
}
