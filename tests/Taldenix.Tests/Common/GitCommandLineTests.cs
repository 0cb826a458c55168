/*
 * RunAsync runs git through the system launcher in a temporary directory. The test checks that the
 * exit code and output come back for a successful command and for a failing one, and that a
 * relative repository path is rejected.
 */
using System.Text;
using Taldenix.Common.Git;
using Xunit;

namespace Taldenix.Tests.Common;

public sealed class GitCommandLineTests
{
    [Fact]
    public async Task RunsGitInARepositoryAndKeepsItsOutputAndExit()
    {
        string repository = Directory.CreateTempSubdirectory("taldenix-git-").FullName;
        try
        {
            SystemGitProcessLauncher launcher = new();
            GitCommandLineResult init = await GitCommandLine.RunAsync(
                launcher, new GitCommandLineRequest(repository, ["init", "-q"], TimeSpan.FromSeconds(30), 1 << 16));
            Assert.Equal(0, init.Exit.ExitCode);

            File.WriteAllText(Path.Combine(repository, "a.txt"), "a");
            GitCommandLineResult status = await GitCommandLine.RunAsync(
                launcher, new GitCommandLineRequest(repository, ["status", "--porcelain"], TimeSpan.FromSeconds(30), 1 << 16));
            Assert.Equal(0, status.Exit.ExitCode);
            // The output is raw bytes, which the test decodes as UTF-8 and trims.
            Assert.Equal("?? a.txt", Encoding.UTF8.GetString(status.Output).Trim());

            GitCommandLineResult bad = await GitCommandLine.RunAsync(
                launcher, new GitCommandLineRequest(repository, ["no-such-command"], TimeSpan.FromSeconds(30), 1 << 16));
            // Git failing on an unknown command comes back as a nonzero exit code in the result,
            // not as an exception.
            Assert.NotEqual(0, bad.Exit.ExitCode);
            // A relative repository path is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => GitCommandLine.RunAsync(
                launcher, new GitCommandLineRequest("relative", ["status"], TimeSpan.FromSeconds(30), 1 << 16)));
        }
        finally
        {
            Directory.Delete(repository, recursive: true);
        }
    }
}
