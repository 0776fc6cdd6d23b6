// Replacement of the maker's lw.system.security.cryptography: AES with a passphrase or a machine-bound key.
#nullable enable

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace lw.system.security.cryptography
{
    /// <summary>
    /// None (0) stores values plain; Aes is another name for Encrypt.
    /// </summary>
    public enum CryptoType
    {
        None = 0,
        Protect = 1,
        Encrypt = 2,
        Aes = Encrypt
    }

    /// <summary>
    /// A value stored encrypted in an arg file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CryptedAttribute : Attribute
    {
    }

    /// <summary>
    /// AES-GCM with a key derived from the passphrase; a wrong key fails to decrypt.
    /// </summary>
    public static class FpCrypto
    {
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int Iterations = 100_000;

        public static string Encrypt(string input, string key)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var plain = Encoding.UTF8.GetBytes(input);
            var cipher = new byte[plain.Length];
            var tag = new byte[TagSize];
            using (var aes = new AesGcm(DeriveKey(key, salt), TagSize))
                aes.Encrypt(nonce, plain, cipher, tag);
            return Convert.ToBase64String([.. salt, .. nonce, .. tag, .. cipher]);
        }

        public static string Decrypt(string input, string key)
        {
            var data = Convert.FromBase64String(input);
            var salt = data.AsSpan(0, SaltSize);
            var nonce = data.AsSpan(SaltSize, NonceSize);
            var tag = data.AsSpan(SaltSize + NonceSize, TagSize);
            var cipher = data.AsSpan(SaltSize + NonceSize + TagSize);
            var plain = new byte[cipher.Length];
            try
            {
                using (var aes = new AesGcm(DeriveKey(key, salt.ToArray()), TagSize))
                    aes.Decrypt(nonce, cipher, tag, plain);
            }
            catch (AuthenticationTagMismatchException exception)
            {
                throw new CryptographicException("cannot decrypt, the key is not the one it was encrypted with", exception);
            }
            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] DeriveKey(string key, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(key, salt, Iterations, HashAlgorithmName.SHA256, 32);
        }
    }

    /// <summary>
    /// FpCrypto with a key bound to this machine, so only this machine reads back what it protected.
    /// </summary>
    public static class Protector
    {
        public static string Protect(string input) => FpCrypto.Encrypt(input, MachineKey());

        public static string Unprotect(string input) => FpCrypto.Decrypt(input, MachineKey());

        private static string MachineKey()
        {
            const string machineIdFile = "/etc/machine-id";
            var machineId = File.Exists(machineIdFile) ? File.ReadAllText(machineIdFile).Trim() : "";
            return $"lw.protector:{Environment.MachineName}:{machineId}";
        }
    }
}
