// Stand-in for nopCommerce (the host): the encryption service of Nop.Services.Security (password hashes, salt keys
// and reversible text encryption, AES with a key fixed in the stand-in).
using System.Security.Cryptography;
using System.Text;

namespace Nop.Services.Security
{
    public interface IEncryptionService
    {
        /// <summary>Creates a random salt key of the given size in bytes, as Base64.</summary>
        string CreateSaltKey(int size);

        /// <summary>Hashes the password with the salt key by the algorithm the password format names (e.g. SHA512), as upper-case hex.</summary>
        string CreatePasswordHash(string password, string saltKey, string passwordFormat);

        /// <summary>Encrypts text reversibly (AES, random IV in front), as Base64; an empty string stays empty.</summary>
        string EncryptText(string plainText, string encryptionPrivateKey = "");
    }

    public class EncryptionService : IEncryptionService
    {
        /// <summary>The key of the stand-in, used when no private key is given.</summary>
        protected const string DefaultEncryptionKey = "nop-stand-in-encryption-key-2718";

        protected const string DefaultHashAlgorithm = "SHA512";

        public virtual string CreateSaltKey(int size)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(size);

            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));
        }

        public virtual string CreatePasswordHash(string password, string saltKey, string passwordFormat)
        {
            var algorithm = string.IsNullOrWhiteSpace(passwordFormat) ? DefaultHashAlgorithm : passwordFormat.Trim().ToUpperInvariant();
            var data = Encoding.UTF8.GetBytes(string.Concat(password, saltKey));

            var hash = algorithm switch
            {
                "SHA1" => SHA1.HashData(data),
                "SHA256" => SHA256.HashData(data),
                "SHA384" => SHA384.HashData(data),
                "SHA512" => SHA512.HashData(data),
                "MD5" => MD5.HashData(data),
                _ => throw new ArgumentException($"Unknown hash algorithm '{passwordFormat}'.", nameof(passwordFormat))
            };

            return Convert.ToHexString(hash);
        }

        public virtual string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            if (string.IsNullOrEmpty(encryptionPrivateKey))
                encryptionPrivateKey = DefaultEncryptionKey;

            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(encryptionPrivateKey));
            aes.GenerateIV();

            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);

            return Convert.ToBase64String([.. aes.IV, .. cipher]);
        }
    }
}
