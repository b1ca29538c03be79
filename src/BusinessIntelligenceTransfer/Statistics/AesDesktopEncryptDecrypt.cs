/*
 * Encrypts and decrypts strings with AES, deriving both key and IV from the bytes of the serial
 * number given at construction. Each call rebuilds the key through GenerateInternalKeyAndIV, which
 * also stores the IV in a field that is read right after, so one serial number always yields the
 * same key and IV. Encrypt returns Base64 text ending in " \r\n", and Decrypt accepts that text
 * back. Both return an empty string for empty input and on any failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BusinessIntelligenceTransfer.Statistics
{
    sealed class AesDesktopEncryptDecrypt : IDisposable
    {
        public AesDesktopEncryptDecrypt(string serialNumber)
        {
            // The UTF-8 bytes of the serial number are the only key material; a null serial number
            // throws here.
            _sKey = Encoding.UTF8.GetBytes(serialNumber); //desktop AES is using SN as key
        }
        
        private byte[] _sKey;
        /// <summary>
        /// Filled by GenerateInternalKeyAndIV and meaningful only after that call.
        /// </summary>
        private byte[] IV;
        /// <summary>
        /// Length of the IV in bytes; the derived key is twice this, 32 bytes, so AES-256 is used.
        /// </summary>
        private readonly int keyLength = 16;

        public string Encrypt(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "";
            }

            try
            {
                using (AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider())
                {
                    aesProvider.Padding = PaddingMode.PKCS7;
                    aesProvider.Key = GenerateInternalKeyAndIV();
                    aesProvider.IV = IV;
                    
                    using (ICryptoTransform encryptor = aesProvider.CreateEncryptor(aesProvider.Key, aesProvider.IV)) 
                    {
                        byte[] srcToEncrypt = Encoding.UTF8.GetBytes(source);

                        // The trailing space and CR/LF are whitespace that
                        // Convert.FromBase64String skips, so this output can be passed straight to
                        // Decrypt.
                        return Convert.ToBase64String(encryptor.TransformFinalBlock(srcToEncrypt, 0, srcToEncrypt.Length)) + " \r\n";
                    }
                }
            }
            catch(Exception)
            {         	    
        	}

            // Reached only after a caught exception, so a failure looks the same as empty input to
            // the caller.
            return "";
        }

        public string Decrypt(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "";
            }

            string strOut = "";
            try
            {
                using (AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider())
                {
                    aesProvider.Padding = PaddingMode.PKCS7;
                    aesProvider.Key = GenerateInternalKeyAndIV();
                    aesProvider.IV = IV;
                    using (ICryptoTransform decryptor = aesProvider.CreateDecryptor(aesProvider.Key, aesProvider.IV))
                    {
                        using (MemoryStream memStream = new MemoryStream(Convert.FromBase64String(source)))
                        {
                            using (CryptoStream csStream = new CryptoStream(memStream, decryptor, CryptoStreamMode.Read))
                            {
                                using (StreamReader srReader = new StreamReader(csStream))
                                {
                                    // Reading to the end processes the final block, where PKCS7
                                    // padding is checked; a wrong key or altered text throws and
                                    // becomes an empty string.
                                    strOut = srReader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                strOut = "";
            }

            return strOut;
        }
        /// <summary>
        /// Example: serial "AB" (2 bytes) repeats into the IV ABABABABABABABAB, and a serial of 16
        /// or more bytes contributes only its first 16. The returned 32-byte key is built from two
        /// copies of that IV. An empty serial makes i % 0 throw, which Encrypt and Decrypt catch
        /// and return as an empty string.
        /// </summary>
        private byte[] GenerateInternalKeyAndIV()
        {
            IV = new byte[keyLength];
            byte[] totalKeyAndIV = new byte[keyLength * 2];

            if (_sKey.Length < keyLength)
            {
                for (int i = 0; i < keyLength; i++)
                {
                    IV[i] = _sKey[i % _sKey.Length];
                }
            }
            else 
            {
                Array.Copy(_sKey, IV, keyLength);
            }

            Array.Copy(IV, totalKeyAndIV, keyLength);
            Array.Copy(IV, 0, totalKeyAndIV, keyLength - 1, keyLength);
            return totalKeyAndIV;
        }

        public void Dispose()
        {
            // Holds no disposable resources and only suppresses finalization.
            GC.SuppressFinalize(this);
        }
    }
}
