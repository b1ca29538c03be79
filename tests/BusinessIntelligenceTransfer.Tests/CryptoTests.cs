/*
 * Checks two crypto helpers against the platform. ShaComputeHash must give uppercase SHA-256 hex
 * and turn that hex back into the same bytes. CryptoURLHelper.RSAEncrypt must give PKCS#1
 * ciphertext that the key's owner can decrypt.
 */
using System.Security.Cryptography;
using System.Text;
using BusinessIntelligenceTransfer.Statistics;
using BusinessIntelligenceTransfer.Uploader;
using Xunit;

namespace BusinessIntelligenceTransfer.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void ShaComputeHashGivesSha256HexAndBack()
        {
            ShaComputeHash sha = new ShaComputeHash();
            string hex = sha.ComputeHash("abc");
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", hex);
            Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes("abc")), sha.HexStringToByteArray(hex));
        }

        [Fact]
        public void RsaEncryptUsesThePublicKeyAndAnswersEmptyWithoutOne()
        {
            using RSA rsa = RSA.Create(2048);
            CryptoURLHelper helper = new CryptoURLHelper();
            // Only the public half of the key is exported, so decrypting the result proves that
            // the private key held by rsa matches.
            string encrypted = helper.RSAEncrypt(rsa.ToXmlString(false), "signature");
            Assert.Equal("signature", Encoding.UTF8.GetString(rsa.Decrypt(System.Convert.FromBase64String(encrypted), RSAEncryptionPadding.Pkcs1)));
            // An empty key string makes FromXmlString throw, and RSAEncrypt turns that into an
            // empty answer.
            Assert.Equal("", helper.RSAEncrypt("", "signature"));
        }
    }
}
