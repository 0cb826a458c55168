// In the namespace of ProcessStartInfo, where .NET 11 declares the member, so the callers written
// against it find it with their own using.
namespace System.Diagnostics;

/// <summary>
/// <c>ProcessStartInfo.StartDetached</c> for the .NET 10 build, which lacks the member: on Unix the
/// child is started through setsid(1), so it leads a session and process group of its own (the
/// POSIX_SPAWN_SETSID start that <see cref="Taldenix.Inference.Connect.LLM.Providers.CliProcessTermination"/> signals as a group). setsid
/// execs the program in place, so the process keeps the PID the caller sees.
/// </summary>
internal static class ProcessStartDetached
{
    private const string SetSid = "setsid";

    extension(ProcessStartInfo startInfo)
    {
        public bool StartDetached
        {
            get => startInfo.FileName == SetSid;
            set
            {
                var program = startInfo.FileName;
                // A program that is not there is left to fail its own start, as a detached start
                // does; setsid would start and report it only in its exit code.
                if (!value || startInfo.StartDetached || OperatingSystem.IsWindows() || !Exists(program)) return;
                startInfo.FileName = SetSid;
                if (startInfo.ArgumentList.Count > 0 || string.IsNullOrEmpty(startInfo.Arguments))
                    startInfo.ArgumentList.Insert(0, program);
                else
                    startInfo.Arguments = "\"" + program.Replace("\"", "\\\"") + "\" " + startInfo.Arguments;
            }
        }
    }

    private static bool Exists(string program) => program.Contains('/')
        ? File.Exists(program)
        : (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(directory => File.Exists(Path.Combine(directory, program)));
}
