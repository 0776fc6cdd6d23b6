using System;
using lw.log;

namespace package_create.Internal
{
    public static class Receiver
    {
        public static void CallToHome(bool? noCallToHome, string tempDir, string installerCopyFilePath, string puAddress, string puUsername, string puPassword)
        {
            Log.MethodParams(noCallToHome, tempDir, installerCopyFilePath, puAddress, puUsername);
            if (noCallToHome == true || string.IsNullOrEmpty(installerCopyFilePath))
            {
                return;
            }
            throw new NotSupportedException("no PU server client here yet");
        }
    }
}
