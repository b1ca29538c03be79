/*
 * Produces uppercase hex SHA-256 digests of trimmed UTF-8 text and converts hex strings back into
 * bytes. One SHA256 instance is created on the first hash, reused by later calls and released by
 * Dispose. Empty input gives an empty string or null, and so does a failure.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace BusinessIntelligenceTransfer.Statistics
{
    public class ShaComputeHash: IDisposable
    {
        private string _outHash = string.Empty;


        private SHA256 _sha256;

        public string ComputeHash(string hashSource)
        {      
            if (string.IsNullOrEmpty(hashSource))
            {
                return string.Empty;
            }

            try
            {
                // Surrounding whitespace is trimmed, so " abc" and "abc" hash the same.
                string input = hashSource.Trim();
                byte[] valueToBytes = Encoding.UTF8.GetBytes(input);
               
                _sha256 ??= SHA256.Create();
                string hex = BitConverter.ToString(_sha256.ComputeHash(valueToBytes));
                // BitConverter writes the bytes as "AB-CD-..."; removing the dashes leaves 64
                // uppercase hex characters.
                _outHash = hex.Replace("-", "");
            }
            catch(Exception)
            {
                _outHash = string.Empty;
            }
            return _outHash;
        }

        /// <summary>
        /// Each pair of characters becomes one byte, e.g. "0A1F" gives {0x0A, 0x1F}. An odd length
        /// such as "ABC" makes the final Substring(2, 2) throw, and non-hex characters make
        /// Convert.ToByte throw; both cases return null.
        /// </summary>
        public byte[] HexStringToByteArray(string hexSource)
        {
            if (string.IsNullOrEmpty(hexSource))
            {
                return null;
            }
            byte[] outByte = new byte[hexSource.Length / 2];
            try
            {
                for (int i = 0; i < hexSource.Length; i += 2)
                {
                    outByte[i / 2] = Convert.ToByte(hexSource.Substring(i, 2), 16);
                }
            }
            catch(Exception)
            {
                return null;
            }
            
            return outByte;
        }

        public void Dispose()
        {
            _sha256?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
