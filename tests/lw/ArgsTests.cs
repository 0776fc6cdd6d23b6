using lw.arg_parser;
using lw.log;
using lw.system.reflection;
using lw.system.security.cryptography;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Xunit;

namespace fpa.tests.lw
{
    public class ArgsTests
    {
        public enum Verb { Help, Create }
        public enum Noun { Package }

        public class Sample
        {
            [ArgCommand] public Verb? Command { get; set; } = Verb.Help;
            [ArgCommand] public Noun? SubCommand { get; set; }
            [JsonIgnore, Arg("?", "h")] public bool? Help { get; set; }
            public string? Name { get; set; }
            public string? InstallerArgs { get; set; }
            public int? SizeGb { get; set; }
            public bool? Fixed { get; set; }
            public LogLevel? LogLevel { get; set; }
            [JsonIgnore] public string? ArgFile { get; set; }
            [Crypted, PrintMask] public string? Password { get; set; }
        }

        [Fact]
        public void Parse_FillsCommandWordsSwitchesAndFlags()
        {
            var args = Args.Parse<Sample>(new[] { "create", "PACKAGE", "/name", "\"first\"", "/Fixed", "/h", "false",
                "/SIZEGB", "30", "/LogLevel", "info", "/InstallerArgs", "/S /D=x", "/Name", "last", "/Other", "value" });

            Assert.Equal(Verb.Create, args.Command);
            Assert.Equal(Noun.Package, args.SubCommand);
            Assert.Equal("last", args.Name);
            Assert.True(args.Fixed);
            Assert.False(args.Help);
            Assert.Equal(30, args.SizeGb);
            Assert.Equal(LogLevel.Info, args.LogLevel);
            Assert.Equal("/S /D=x", args.InstallerArgs);
            Assert.True(Args.Parse<Sample>(new[] { "/?" }).Help);
            Assert.Null(Args.Parse<Sample>(new[] { "/LogLevel", "" }).LogLevel);
        }

        [Fact]
        public void Parse_RejectsBadValuesAndStrictlyUnknownArguments()
        {
            Assert.Throws<ArgumentException>(() => Args.Parse<Sample>(new[] { "Delete" }));
            Assert.Throws<ArgumentException>(() => Args.Parse<Sample>(new[] { "/SizeGb", "big" }));
            Assert.Throws<ArgumentException>(() => Args.Parse<Sample>(new[] { "/Other", "value" }, false));
            Assert.Throws<ArgumentException>(() => Args.Parse<Sample>(new[] { "Create", "Package", "extra" }, false));
        }

        [Fact]
        public void ArgFile_EncryptsCryptedValuesAndTheCommandLineWins()
        {
            using var host = new HostStandIn();
            var file = Path.Combine(host.Folder, "args.json");
            var saved = Args.Parse<Sample>(new[] { "/Name", "saved", "/SizeGb", "10", "/Password", "secret", "/ArgFile", file });
            ArgFile.Save(saved, o => ((Sample)o).ArgFile!, _ => input => FpCrypto.Encrypt(input, "key"));

            var text = File.ReadAllText(file);
            Assert.Contains("\"Name\": \"saved\"", text);
            Assert.DoesNotContain("secret", text);
            Assert.DoesNotContain("ArgFile", text);

            var loaded = ArgFile.Load<Sample>(new[] { "Create", "/ArgFile", file, "/Name", "given" }, o => ((Sample)o).ArgFile!,
                _ => input => FpCrypto.Decrypt(input, "key"), out var fromFile, out var fromCommandLine);
            Assert.Equal(("given", 10, "secret", Verb.Create), (loaded.Name, loaded.SizeGb, loaded.Password, loaded.Command));
            Assert.Equal("saved", fromFile!.Name);
            Assert.Null(fromCommandLine.SizeGb);

            Assert.Throws<CryptographicException>(() => ArgFile.Load<Sample>(new[] { "/ArgFile", file }, o => ((Sample)o).ArgFile!,
                _ => input => FpCrypto.Decrypt(input, "wrong"), out _, out _));
            Assert.Equal("plain", Protector.Unprotect(Protector.Protect("plain")));
        }
    }
}
