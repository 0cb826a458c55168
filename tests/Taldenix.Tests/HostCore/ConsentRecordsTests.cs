/*
 * These tests check how ConsentRecords stores consent answers for a key and a version fingerprint.
 * Each test works on a records file in a temporary folder, and an observation of one key and
 * version follows that version's state as answers are recorded or revoked.
 */
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class ConsentRecordsTests
{
    [Fact]
    public async Task AnAnswerReachesObserversOfItsKeyForThatVersionOnly()
    {
        // The path rules are set before ConsentRecords is created on a file path.
        PathRules.Use(SdkPlatform.CreatePathRules());
        string folder = Directory.CreateTempSubdirectory("taldenix-consent-").FullName;
        try
        {
            using var records = new ConsentRecords(Path.Combine(folder, "extensions.json"));
            var key = new ConsentKey("github.com/acme/tool", "com.example.feature", "run-tests");
            // A key with no recorded answer gives Ask.
            Assert.Equal(ConsentDecision.Ask, await records.DecideAsync(key, "ab12"));
            await using var observation = await records.ObserveAsync(key, "ab12");

            // A bare fingerprint and its sha256: form are one version.
            await records.RecordAsync(key, "sha256:ab12", ConsentChoice.AllowVersion);
            Assert.Equal(ConsentState.Granted, observation.Current.State);
            // AllowVersion covers only ab12, so another fingerprint is still undecided.
            Assert.Equal(ConsentDecision.Ask, await records.DecideAsync(key, "cd34"));

            await records.RecordAsync(key, "cd34", ConsentChoice.Decline);
            Assert.Equal(ConsentDecision.Declined, await records.DecideAsync(key, "cd34"));
            // Revoking ab12 returns that version to Ask, and its observer sees Undecided.
            Assert.Equal(ConsentDecision.Ask, await records.RevokeAsync(key, "ab12"));
            Assert.Equal(ConsentState.Undecided, observation.Current.State);

            // Always approves every version, including one declined before.
            await records.RecordAsync(key, "ef56", ConsentChoice.AlwaysAllow);
            // The earlier Decline of cd34 no longer holds once AlwaysAllow is recorded for any
            // version.
            Assert.Equal(ConsentDecision.Approved, await records.DecideAsync(key, "cd34"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task ADeclineAfterAlwaysDeclinesThatVersion()
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        string folder = Directory.CreateTempSubdirectory("taldenix-consent-").FullName;
        try
        {
            using var records = new ConsentRecords(Path.Combine(folder, "extensions.json"));
            var key = new ConsentKey("github.com/acme/tool", "com.example.feature", "run-tests");
            await records.RecordAsync(key, "ab12", ConsentChoice.AlwaysAllow);
            await records.RecordAsync(key, "ab12", ConsentChoice.Decline);
            // A Decline recorded after AlwaysAllow for the same version takes precedence for that
            // version.
            Assert.Equal(ConsentDecision.Declined, await records.DecideAsync(key, "ab12"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
