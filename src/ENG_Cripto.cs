/*
 * Encrypts and decrypts strings with AES, converts bytes to and from Base64, derives a 32-byte AES
 * key from a user name, and hashes strings with SHA-256. A caller derives the key with
 * AesKeyFromString and passes it with an IV to the encrypt method. The decrypt method needs that
 * same key and IV to get the text back. The only shared state is the public secretkey array.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace CoSA
{
    public class ENG_Cripto
    {
        /// <summary>
        /// Sixteen bytes, the length AES needs for an IV; callers pass this array as the IV.
        /// </summary>
        public byte[] secretkey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        // Encrypt a string into a byte array
        public byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            // An empty string throws the same exception as null, so empty text can never be
            // encrypted.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");

            byte[] encrypted;

            // Aes.Create defaults to CBC with PKCS7 padding; the Key setter throws unless the key
            // is 16, 24 or 32 bytes, and the IV must be 16 bytes.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        // Write the plaintext to the stream.
                        swEncrypt.Write(plainText);
                    }

                    // The inner using blocks close the writer and crypto stream first, which
                    // writes the final padded block, so ToArray sees all of it. Padding rounds up
                    // to whole 16-byte blocks: 12 UTF-8 bytes give 16 bytes of ciphertext, and 16
                    // give 32.
                    encrypted = msEncrypt.ToArray();
                }
            }

            return encrypted;
        }

        // Decrypt a byte array to a string
        public string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");

            string plaintext = null;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Failures while decrypting, such as a padding error from a wrong key, IV or
                // corrupted data, show a warning and return an empty string instead of throwing;
                // the argument checks above still throw.
                try
                {
                    using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted string
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
                catch
                {
                    MessageBox.Show("Registration error in User or key", "NORRELIX", MessageBoxButton.OK, MessageBoxImage.Warning);
                    plaintext = "";
                }
            }

            return plaintext;
        }

        // Convert serial number (byte[]) to Base64
        public string KeyToBase64(byte[] serialNumber)
        {
            return Convert.ToBase64String(serialNumber);
        }

        // Convert Base64 back to serial number (byte[])
        public byte[] KeyFromBase64(string serialNumber)
        {
            return Convert.FromBase64String(serialNumber);
        }

        public byte[] AesKeyFromString(string userName)
        {
            // Spaces are removed, then digits 0, 1, 2 and so on are appended until the name
            // reaches 32 characters. For example, "Ab Cd" becomes "AbCd", gains 0 to 9 and then 10
            // to 18, giving "AbCd0123456789101112131415161718".
            userName = userName.Replace(" ", "").Trim();
            int contador = 0;
            while (userName.Length < 32) // aes dont support more the 32 caracters
            {
                userName = userName + contador.ToString();
                contador += 1;
            }

            // Names longer than 32 characters are cut, so names sharing their first 32 non-space
            // characters get the same key; ASCII turns non-ASCII characters into '?'.
            return Encoding.ASCII.GetBytes(userName.Substring(0, 32));
        }

        // Hash function (SHA256)
        public string ComputeHash(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    // Two lowercase hex digits per byte give a 64-character string.
                    sb.Append(b.ToString("x2")); // Convert to hex string
                }
                return sb.ToString();
            }
        }

    }
}
