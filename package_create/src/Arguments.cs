/*
 * Defines the package_create command-line arguments, extending PackageCreateArgs with options that
 * exist only at run time. Parse loads them through lw.arg_parser.ArgFile.Load. It passes one
 * callback that names the argument file and another that picks how that file's text is decoded.
 * Save writes the arguments back through ArgFile.Save, using the matching encoder. Protect pairs
 * with Protector, and Encrypt pairs with FpCrypto keyed by CryptoKey.
 */
using fpa_model;
using lw.arg_parser;
using lw.system.security.cryptography;
using System.Text.Json.Serialization;

namespace package_create
{
    class Arguments : PackageCreateArgs
    {
        public const bool DefaultNoTestCleanup = false;

        public Arguments()
        {
            // Command starts as Help before any parsing sets it.
            Command = package_create.Command.Help;
        }

        /// <summary>
        /// The JsonIgnore properties are excluded from System.Text.Json serialization.
        /// </summary>
        [JsonIgnore]
        [ArgCommand]
        public Command? Command { get; set; }

        [JsonIgnore]
        public string? ArgFile { get; set; }

        [JsonIgnore]
        public CryptoType? Crypto { get; set; }

        [JsonIgnore]
        public string? CryptoKey { get; set; }

        [JsonIgnore]
        [Arg("?", "h")]
        public bool? Help { get; set; }
        [JsonIgnore]
        public string? TestFolder { get; set; }

        [JsonIgnore]
        public bool? NoTestCleanup { get; set; }

        public static Arguments Parse(string[] args)
        {
            return lw.arg_parser.ArgFile.Load<Arguments>(args,
                (object o) =>
                {
                    Arguments? a = o as Arguments;
                    if (a == null)
                        throw new System.Exception("input arguments cannot be null");
                    // Yields the ArgFile path, or null when the parsed command is itself ArgFile.
                    return (a.Command != package_create.Command.ArgFile ? a.ArgFile : null)!;
                },
                (object o) =>
                {
                    Arguments? a = o as Arguments;
                    if (a == null)
                        throw new System.Exception("input arguments cannot be null");
                    // A key with no Crypto value means Encrypt, as in Save. With neither, null is
                    // returned and the file is read as plain text.
                    a.Crypto ??= a.CryptoKey != null ? CryptoType.Encrypt : null;
                    // Protect maps to Protector.Unprotect, and Encrypt maps to FpCrypto.Decrypt
                    // with CryptoKey. Any other value, or no value, falls through to null.
                    if (a.Crypto.HasValue)
                    {
                        switch (a.Crypto)
                        {
                            case CryptoType.Protect:
                                return Protector.Unprotect;
                            case CryptoType.Encrypt:
                                return (input) => FpCrypto.Decrypt(input, a.CryptoKey!);
                        }
                    }
                    return null;
                }, out _, out _);
        }

        public static void Save(Arguments arguments)
        {
            // With no Crypto but a key, this picks Encrypt. With neither, Crypto becomes
            // default(CryptoType), so it always has a value after this line.
            arguments.Crypto = !arguments.Crypto.HasValue && arguments.CryptoKey != null ? CryptoType.Encrypt : arguments.Crypto.GetValueOrDefault();

            lw.arg_parser.ArgFile.Save(arguments,
                (object o) =>
                {
                    Arguments? a = o as Arguments;
                    if (!(o is Arguments))
                        throw new System.Exception("input arguments cannot be null");
                    return a.ArgFile!;
                },
                (object o) =>
                {
                    Arguments? a = o as Arguments;
                    if (a == null)
                        throw new System.Exception("input arguments cannot be null");
                    // The encoders mirror Parse's decoders. Protect maps to Protector.Protect,
                    // Encrypt maps to FpCrypto.Encrypt with CryptoKey, and any other value returns
                    // null.
                    if (a.Crypto.HasValue)
                    {
                        switch (a.Crypto)
                        {
                            case CryptoType.Protect:
                                return Protector.Protect;
                            case CryptoType.Encrypt:
                                return (input) => FpCrypto.Encrypt(input, a.CryptoKey!);
                        }
                    }
                    return null;
                });
        }
    }
}
