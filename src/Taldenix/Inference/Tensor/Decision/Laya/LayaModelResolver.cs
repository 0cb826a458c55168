/*
 * Turns a candidate pack into a Laya pack definition. First it checks that each required artifact
 * has a size, a SHA-256 and a license. Then it reads the agent configuration, tokenizer and ONNX
 * metadata through a size-capped reader, and the configuration is read first because its
 * MaximumLength is needed to check the model. Fixable gaps give CandidateOnly and contract
 * violations give Incompatible, and both return no definition.
 */
using System.Text.Json;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Decision.Laya;

/// <summary>
/// Evaluates and prepares Laya pack artifacts: safe ONNX model (header-only metadata, no
/// tensor payload read), tokenizer and agent configuration. The resolved pack gains a
/// decision capability and the laya-modernbert architecture before it is committed.
/// </summary>
public sealed class LayaModelResolver : TensorModelResolver {
	public LayaModelResolver(ITensorModelSource? source = null, ITensorArtifactReader? reader = null) : base(source, reader) {
	}
	/// <summary>
	/// A new array is built on each access. Its order sets which missing role is reported first,
	/// starting with the model.
	/// </summary>
	public override IReadOnlyList<TensorArtifactRequirement> Requirements =>
		new[] {
			new TensorArtifactRequirement("model", "*.onnx"),
			new TensorArtifactRequirement("tokenizer", "tokenizer.json"),
			new TensorArtifactRequirement("agent-config", "rl_agent_config.json"),
		};
	public override async Task<TensorModelResolution> ResolveCandidateAsync(TensorModelCandidate candidate,
		TensorBackendKind backend, ITensorArtifactReader reader, CancellationToken cancellationToken = default) {
		cancellationToken.ThrowIfCancellationRequested();
		// Auto is accepted, and the resolved definition lists Core ML and CPU whatever backend was
		// requested.
		if (backend is not TensorBackendKind.Auto and not TensorBackendKind.Cpu and not TensorBackendKind.CoreMl)
			return Rejected(TensorCompatibilityState.Incompatible, "backend-unsupported", "Laya supports Core ML and CPU.");
		try {
			TensorSourceArtifact Source(string role) =>
				candidate.Artifacts.Single(item => item.Path == candidate.ArtifactRoles[role]);
			var manifest = new List<TensorModelArtifactDefinition>();
			foreach(var requirement in Requirements) {
				if (!candidate.ArtifactRoles.TryGetValue(requirement.Role, out var path))
					return Rejected(TensorCompatibilityState.CandidateOnly, "companion-missing", $"The '{requirement.Role}' artifact is missing.");
				var artifact = candidate.Artifacts.SingleOrDefault(item => item.Path == path);
				// For example, a 64-character hex hash passes, but 63 characters, a 'g', a zero
				// length or a missing artifact all fail.
				if (artifact is not { Length: > 0 } || artifact.Sha256 is not { Length: 64 } hash ||
						!hash.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(artifact.Provenance.License))
					return Rejected(TensorCompatibilityState.CandidateOnly, "pack-metadata-incomplete", "Every Laya artifact needs a size, SHA-256 and license; use explicit Import to establish missing integrity.");
				// The model is stored as laya.onnx whatever its source name, and the other
				// artifacts keep their required file names.
				manifest.Add(TensorResolvedPack.Artifact(artifact, requirement.Role,
					requirement.Role == "model" ? "laya.onnx" : requirement.FileName));
			}
			var metadata = new TensorMetadataReader(reader, 64 << 20);
			var configuration = await metadata.ReadAsync(Source("agent-config"), static stream => {
				// The limit is 4L << 20 = 4,194,304 bytes, which is tighter than the reader's
				// overall cap.
				if (stream.Length > 4L << 20) throw new InvalidDataException("Agent configuration exceeds its metadata limit.");
				using var document = System.Text.Json.JsonDocument.Parse(stream);
				return LayaAgentConfiguration.Parse(document.RootElement);
			}, cancellationToken).ConfigureAwait(false);
			// The parsed tokenizer is discarded; only a successful parse within the 16 MiB limit
			// matters here.
			await metadata.ReadAsync(Source("tokenizer"), static stream => {
				if (stream.Length > 16L << 20) throw new InvalidDataException("Tokenizer exceeds its metadata limit.");
				using var document = System.Text.Json.JsonDocument.Parse(stream);
				return LayaTokenizer.Parse(document.RootElement);
			}, cancellationToken).ConfigureAwait(false);
			// Streaming validation reads only the ONNX metadata blocks (64 MiB cap),
			// never the hundreds of MiB of tensor initializers.
			await metadata.ReadAsync(Source("model"),
				stream => { LayaOnnxMetadata.Validate(stream, configuration.MaximumLength); return true; },
				cancellationToken).ConfigureAwait(false);
			// The backend set is fixed, so it always passes the Core ML and CPU rule in Validate.
			var definition = TensorResolvedPack.Create(candidate, TensorCapability.Decision,
				"laya-modernbert", new HashSet<TensorBackendKind> { TensorBackendKind.CoreMl, TensorBackendKind.Cpu }, manifest);
			// An ArgumentException from here is caught below and reported as laya-schema with the
			// state Incompatible.
			LayaModelCompatibility.Validate(definition);
			return new TensorModelResolution(new TensorModelEvaluation(TensorCompatibilityState.Compatible,
				Array.Empty<TensorSourceIssue>(), new[] { new TensorCompatibilityEvidence(Source("model").Path,
					"laya-onnx", "Embedded ONNX metadata and fixed input shapes match the agent configuration; tokenizer and calibration parsed. Load still validates the native graph.") },
				TensorSourceState.Trusted), definition);
		} catch(TensorSourceException exception) {
			// Source exceptions keep their own code, message and source state rather than the
			// generic rejection.
			return new TensorModelResolution(new TensorModelEvaluation(TensorCompatibilityState.CandidateOnly, new[] { new TensorSourceIssue(exception.Code, exception.Message) },
				Array.Empty<TensorCompatibilityEvidence>(), exception.State), null);
		} catch(Exception exception) when(exception is InvalidDataException or JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException or OverflowException or FormatException) {
			// These exception types mean the artifact contents break the contract. IOException is
			// not listed, so read failures fall through to the handler below.
			return Rejected(TensorCompatibilityState.Incompatible, "laya-schema", "The artifacts do not satisfy the Laya ONNX, tokenizer and agent configuration contract: " + exception.Message);
		} catch(IOException exception) {
			// A failed read does not show that the artifacts are wrong, so the candidate stays
			// CandidateOnly.
			return Rejected(TensorCompatibilityState.CandidateOnly, "metadata-incomplete", "The Laya metadata could not be inspected completely: " + exception.Message);
		}
	}
	/// <summary>
	/// Builds a single-issue evaluation with no evidence and a null definition, leaving the source
	/// state to the evaluation's default.
	/// </summary>
	internal static TensorModelResolution Rejected(TensorCompatibilityState state, string code, string message) =>
		new(new TensorModelEvaluation(state, new[] { new TensorSourceIssue(code, message) }, Array.Empty<TensorCompatibilityEvidence>()), null);
}
