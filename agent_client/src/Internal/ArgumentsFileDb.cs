/*
 * Reads and writes an ArgumentsFile through ArgFile. Both directions choose their transform by the
 * same rule in GetCryptoType, so a file reads back only with the crypto settings it was written
 * with. Protect pairs Protector.Protect with Unprotect. Encrypt pairs FpCrypto with the given key.
 * None passes no transform.
 */
using lw.arg_parser;
using lw.log;
using lw.system.security.cryptography;
using lw.system.validation;
using System;
using System.IO;

namespace agent_client.Internal
{
    /// <summary>
    /// Loads and saves an ArgumentsFile. Its [Crypted] values are encrypted with the CryptoKey, or
    /// with this machine's key for Crypto Protect; a key with no Crypto means Encrypt.
    /// </summary>
    static class ArgumentsFileDb
    {
        /// <summary>
        /// Logged in place of the real key, so the key never reaches the log.
        /// </summary>
        private const string MaskedKey = "****";

        /// <summary>
        /// Returns null when the file does not exist, unless mustExist.
        /// </summary>
        public static ArgumentsFile? Get(string file, CryptoType? crypto, string? cryptoKey, bool mustExist)
        {
            Log.MethodParams(file, crypto, MaskedKey, mustExist);
            if (!File.Exists(file))
            {
                if (mustExist)
                    throw new FileNotFoundException($"arg file '{file}' does not exist");
                return null;
            }
            // The key is only read for Encrypt, and GetCryptoType has already checked that it is
            // not empty in that case, which is why the null-forgiving operator holds.
            return (GetCryptoType(crypto, cryptoKey)) switch
            {
                CryptoType.Protect => ArgFile.Read<ArgumentsFile>(file, Protector.Unprotect),
                CryptoType.Encrypt => ArgFile.Read<ArgumentsFile>(file, input => FpCrypto.Decrypt(input, cryptoKey!)),
                _ => ArgFile.Read<ArgumentsFile>(file, null)
            };
        }

        public static void Create(ArgumentsFile argumentsFile, string? file, CryptoType? crypto, string? cryptoKey)
        {
            Log.MethodParams(file, crypto, MaskedKey);
            // Checked before GetCryptoType, so a missing file name fails even when the crypto
            // settings are also wrong.
            Validate.IsNotNullOrEmpty(file, nameof(file));
            switch (GetCryptoType(crypto, cryptoKey))
            {
                case CryptoType.Protect:
                    ArgFile.Write(argumentsFile, file!, Protector.Protect);
                    break;
                case CryptoType.Encrypt:
                    ArgFile.Write(argumentsFile, file!, input => FpCrypto.Encrypt(input, cryptoKey!));
                    break;
                default:
                    ArgFile.Write(argumentsFile, file!, null);
                    break;
            }
        }

        private static CryptoType GetCryptoType(CryptoType? crypto, string? cryptoKey)
        {
            // An explicit crypto wins over the key: Protect with a key given still uses this
            // machine's key and ignores the one passed in. With crypto null, a key "k" gives
            // Encrypt and no key gives None.
            var cryptoType = crypto ?? (cryptoKey != null ? CryptoType.Encrypt : CryptoType.None);
            if (cryptoType == CryptoType.Encrypt)
                Validate.IsNotNullOrEmpty(cryptoKey, "CryptoKey");
            return cryptoType;
        }
    }
}
