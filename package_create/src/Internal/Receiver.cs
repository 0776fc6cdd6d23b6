using System;
using System.IO;
using System.Security.Cryptography;
using lw.log;
using lw.system.net;
using pu_model;

namespace package_create.Internal
{
    public static class Receiver
    {
        /// <summary>
        /// Tells the PU server which installer was packaged: its file name, arguments, size and hash.
        /// Nothing with noCallToHome or when no copy of the installer was made.
        /// </summary>
        public static void CallToHome(bool? noCallToHome, string tempDir, string installerCopyFilePath, string puAddress, string puUsername, string puPassword)
        {
            Log.MethodParams(noCallToHome, tempDir, installerCopyFilePath, puAddress, puUsername);
            if (noCallToHome == true || string.IsNullOrEmpty(installerCopyFilePath))
            {
                return;
            }
            var argsFile = Path.Combine(tempDir, Installer.ArgsFileName);
            using var stream = File.OpenRead(installerCopyFilePath);
            var installerInfo = new InstallerInfo
            {
                FileName = Path.GetFileName(installerCopyFilePath),
                Arguments = File.Exists(argsFile) ? File.ReadAllText(argsFile) : null,
                Size = stream.Length,
                Sha1 = Convert.ToHexString(SHA1.HashData(stream))
            };
            using var client = new JsonAwareWebClient(puAddress, puUsername, puPassword);
            client.Post("api/callhome", installerInfo);
        }
    }
}
