// Stand-in for the ContpaqiNode.CryptoService.Common package: the cryptography that Client calls.
using System.Security.Cryptography;
using System.Text;

namespace ContpaqiNode.CryptoService.Common
{
    public enum SymmetricEncryptionAlgorithm
    {
        AES
    }

    public enum AsymmetricEncryptionAlgorithm
    {
        RSA_OAEP_SHA256
    }

    public class CryptoUtils
    {
        public byte[] GenerateSessionKey(int length)
        {
            var key = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            return key;
        }

        // AES-CBC; el vector de inicialización va al principio del resultado
        public byte[] Encrypt(byte[] data, byte[] sessionKey, SymmetricEncryptionAlgorithm algorithm, string dataFormat)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = sessionKey;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    var result = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(result, 0);
                    cipher.CopyTo(result, aes.IV.Length);
                    return result;
                }
            }
        }

        public byte[] WrapKey(byte[] sessionKey, RSA masterKey, AsymmetricEncryptionAlgorithm algorithm)
        {
            return masterKey.Encrypt(sessionKey, RSAEncryptionPadding.OaepSHA256);
        }
    }

    public static class KeyConversionMethods
    {
        // La llave pública llega como el XML de RSAKeyValue en base64
        public static RSA PublicKeyFromBase64(string base64Key)
        {
            var rsa = RSA.Create();
            rsa.FromXmlString(Encoding.UTF8.GetString(System.Convert.FromBase64String(base64Key)));
            return rsa;
        }
    }
}
