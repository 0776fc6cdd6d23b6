using System;
using System.IO;

namespace fpa.tests
{
    /// <summary>
    /// Runs a program's Main and captures what it writes to stdout.
    /// </summary>
    internal static class ProgramRun
    {
        public static (int Code, string Output) Capture(Func<int> main)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                return (main(), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
