/*
 * Tests the Whisper speech-to-text path in three steps: probing backends and resolving a model
 * candidate, deciding a pack's install state from the disk, and loading an installed checkpoint.
 * The last two tests write a header-only checkpoint into a fresh temporary root. Each builds a
 * one-artifact pack definition whose length and SHA-256 come from those bytes and whose source is
 * the file's own path. TensorModelPackManager can then install it from local disk into the root's
 * "store" folder. Each root is deleted in a finally block, whether the test passes or fails.
 */
using System.Security.Cryptography;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.STT;
using Taldenix.Inference.Tensor.STT.Whisper;
using Xunit;

namespace Taldenix.Tests.Tensor;

public sealed class WhisperSpeechToTextTests
{
    /// <summary>A tiny-model header (magic, vocabulary, contexts, widths, heads, layers, mels, f16) followed by no real weights.</summary>
    private static byte[] HeaderOnlyCheckpoint()
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        // Writes one uint, eleven ints and 64 padding bytes, little-endian: 4 + 44 + 64 = 112
        // bytes in all.
        writer.Write(0x67676d6cu);
        foreach (int value in new[] { 51864, 1500, 384, 6, 4, 448, 384, 6, 4, 80, 1 }) writer.Write(value);
        writer.Write(new byte[64]);
        return memory.ToArray();
    }

    /// <summary>The probe and the resolver take the backends the packs list and the settings offer: Auto, CPU and CUDA.</summary>
    [Fact]
    public async Task TheProbeAndTheResolverAcceptTheBackendsThePacksList()
    {
        // Order() sorts the set, so the assertion does not depend on the set's enumeration order.
        Assert.Equal([TensorBackendKind.Cpu, TensorBackendKind.Cuda], TensorSpeechModels.Whisper[0].SupportedBackends.Order());
        // The probe reports a CUDA 12 runtime, so a CUDA request with a matching cuda12 native
        // candidate is expected to come back as Noticed.
        var probe = new WhisperBackendProbe(() => new WhisperRuntimeState("CUDA 12", Whisper.net.LibraryLoader.RuntimeLibrary.Cuda12));
        TensorNativeCandidate native = new("whisper", "/opt/whisper/bridge", "cuda12", new("1"), "linux-x64");
        var answer = await probe.CheckAsync(new(Guid.NewGuid(), WhisperSetup.Definition.Implementation.Id, TensorBackendKind.Cuda, "linux-x64", null, [native]));
        Assert.Equal(TensorBackendAvailabilityState.Noticed, answer.State);

        TensorSourceArtifact artifact = new("ggml-tiny.bin", 64, new string('0', 64), new(new("file:///"), null, null, "ggml-tiny.bin", "MIT"), null);
        TensorModelCandidate candidate = new("local", new("local", null, "ggml-tiny.bin"), new(null, null, null), "MIT", null, null, [artifact]);
        // Every backend the settings offer must resolve the same candidate. Assert.Single fails on
        // zero issues as well as on two or more.
        foreach (var backend in new[] { TensorBackendKind.Auto, TensorBackendKind.Cpu, TensorBackendKind.Cuda })
        {
            var resolution = await new WhisperModelResolver().ResolveCandidateAsync(candidate, backend, new TensorArtifactReader(null, null, null));
            Assert.Equal("whisper-content-unverified", Assert.Single(resolution.Evaluation.Issues).Code);
        }
    }

    /// <summary>A pack installed after the report was read is decided on disk: present at full length means installed.</summary>
    [Fact]
    public async Task AListingDecidesAPackTheReportMissedOnDisk()
    {
        // CreateTempSubdirectory makes a new uniquely named folder, so concurrent runs do not
        // share a root.
        string root = Directory.CreateTempSubdirectory("taldenix-whisper-").FullName;
        try
        {
            byte[] bytes = HeaderOnlyCheckpoint();
            string source = Path.Combine(root, "ggml-tiny.bin");
            File.WriteAllBytes(source, bytes);
            var definition = new TensorModelPackDefinition
            {
                Key = new("test/whisper-tiny", "1"),
                Capability = TensorCapability.SpeechToText,
                RuntimeArchitecture = TensorSpeechModels.WhisperRuntimeArchitecture,
                License = "MIT",
                SupportedBackends = new HashSet<TensorBackendKind> { TensorBackendKind.CpuManaged },
                Artifacts = [new() { Role = "model", RelativePath = "ggml-tiny.bin", Length = bytes.Length,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), Sources = [new Uri(source)] }],
            };
            using var packs = new TensorModelPackManager(new TensorModelCatalog([definition]), Path.Combine(root, "store"));
            // An empty report stands for one read before the install, and it is reused unchanged
            // after the install.
            var stale = new TensorInstalledReport([], []);
            // With the stale report the pack is NotDownloaded before InstallAsync and Installed
            // after it. The change can only come from the store on disk.
            Assert.Equal(SetupInstallState.NotDownloaded, Assert.Single((await TensorInstalledPacks.ListAsync(packs, root, [definition], stale, null)).Models).State);
            await packs.InstallAsync(definition.Key);
            Assert.Equal(SetupInstallState.Installed, Assert.Single((await TensorInstalledPacks.ListAsync(packs, root, [definition], stale, null)).Models).State);
            // With no listed definitions and the definition passed as the saved one, the Saved
            // entry is decided on disk the same way.
            Assert.Equal(SetupInstallState.Installed, (await TensorInstalledPacks.ListAsync(packs, root, [], stale, definition)).Saved!.State);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task LoadHandsTheInstalledCheckpointToWhisperNetAndReportsItsRefusal()
    {
        string root = Directory.CreateTempSubdirectory("taldenix-whisper-").FullName;
        try
        {
            byte[] bytes = HeaderOnlyCheckpoint();
            string source = Path.Combine(root, "ggml-tiny.bin");
            File.WriteAllBytes(source, bytes);
            var definition = new TensorModelPackDefinition
            {
                Key = new("test/whisper-tiny", "1"),
                Capability = TensorCapability.SpeechToText,
                RuntimeArchitecture = TensorSpeechModels.WhisperRuntimeArchitecture,
                License = "MIT",
                SupportedBackends = new HashSet<TensorBackendKind> { TensorBackendKind.CpuManaged },
                Artifacts = [new() { Role = "model", RelativePath = "ggml-tiny.bin", Length = bytes.Length,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), Sources = [new Uri(source)] }],
            };
            using var packs = new TensorModelPackManager(new TensorModelCatalog([definition]), Path.Combine(root, "store"));
            await packs.InstallAsync(definition.Key);
            await using var whisper = new WhisperSpeechToTextInference(packs);
            await whisper.StartAsync();

            // Load is accepted at once; its outcome arrives as the engine's next status.
            var failed = new TaskCompletionSource<TensorEngineStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before LoadAsync, so the Failed status cannot be raised
            // before anyone listens. RunContinuationsAsynchronously keeps the test's continuation
            // off the thread that raises the event.
            whisper.EngineStatusChanged += (_, status) => { if (status.State == TensorEngineState.Failed) failed.TrySetResult(status); };
            await whisper.LoadAsync(definition.Key);
            // The wait is bounded at 60 seconds, so a load that never reports fails the test
            // instead of hanging it.
            var refused = Assert.IsType<InferenceException>((await failed.Task.WaitAsync(TimeSpan.FromSeconds(60))).Error);
            Assert.NotNull(refused.InnerException);
            // The inner exception's assembly name shows the refusal came from Whisper.net itself,
            // not from the pack checks.
            Assert.Equal("Whisper.net", refused.InnerException!.GetType().Assembly.GetName().Name);
            Assert.Equal(TensorEngineState.Failed, (await whisper.GetObservationAsync()).State);

            // Once stopped, the engine refuses every operation but Stop and Dispose.
            await Assert.ThrowsAsync<ObjectDisposedException>(async () =>
            {
                // StopAsync must complete for the lambda to reach TranscribeAsync. ThrowsAsync
                // then expects ObjectDisposedException, and the request's three-sample buffer is
                // never read.
                await whisper.StopAsync();
                await whisper.TranscribeAsync(new SpeechTranscriptionRequest(new SpeechAudio(new float[3], 16_000, 2)));
            });
        }
        finally { Directory.Delete(root, true); }
    }
}
