/*
 * Points CEF at a cef folder under the payload root and reads a sandbox-info pointer from the
 * command line; the other hooks do nothing.
 */
using System;
using System.IO;
using Xilium.CefGlue;

namespace Taldenix.Chromium.Service.Platform.Windows
{
    public sealed class ChromiumServicePlatform : IChromiumServicePlatform
    {
        public void OnBeforeCommandLineProcessing(CefCommandLine commandLine)
        {
        }

        public string Configure(CefSettings settings, string payloadRoot)
        {
            string cef = Path.Combine(payloadRoot, "cef");

            settings.MultiThreadedMessageLoop = true;
            settings.ResourcesDirPath = cef;
            settings.LocalesDirPath = Path.Combine(cef, "locales");
            // An empty subprocess path leaves CEF to relaunch the current executable for its child
            // processes.
            settings.BrowserSubprocessPath = string.Empty;
            return Path.Combine(cef, "libcef.dll");
        }

        public void PrepareProcess()
        {
        }

        public void RestoreProcess()
        {
        }

        public IntPtr SandboxInfo(System.Collections.Generic.IReadOnlyList<string> arguments)
        {
            // Exactly one argument must carry the prefix, else Single throws; the rest parses as
            // an invariant decimal ulong, so "--taldenix-sandbox-info=4096" yields pointer 4096.
            return unchecked((IntPtr)ulong.Parse(
                System.Linq.Enumerable.Single(
                    arguments,
                    static argument => argument.StartsWith(
                        "--taldenix-sandbox-info=",
                        StringComparison.Ordinal))["--taldenix-sandbox-info=".Length..],
                System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Always null.
        /// </summary>
        public string? CheckSandbox(string root) => null;
    }

}
