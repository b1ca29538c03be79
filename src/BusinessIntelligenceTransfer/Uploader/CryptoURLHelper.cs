// Stand-in: GetCode is where the product decodes its hidden strings (the server addresses and the
// signing key in PayloadUploader). No decoder is written here: GetCode answers an empty string, so
// uploads go to BI_SERVER_URL and RSAEncrypt, given no key, answers an empty signature.
using System;
using System.Security.Cryptography;
using System.Text;

namespace BusinessIntelligenceTransfer.Uploader
{
    sealed class CryptoURLHelper : IDisposable
    {
        public string GetCode(string code)
        {
            return string.Empty;
        }

        /// <returns>The RSA (PKCS#1 v1.5) of the UTF-8 text as base64; empty when the key can't be used.</returns>
        public string RSAEncrypt(string publicKeyXml, string text)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKeyXml);
                    return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.Pkcs1));
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
