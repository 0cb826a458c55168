/*
 * Checks that a pack definition is a usable Laya pack and throws ArgumentException on the first
 * rule it breaks. The engine provider's Accepts and the resolver both call it.
 */
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Decision.Laya;

internal static class LayaModelCompatibility {
	public static void Validate(TensorModelPackDefinition definition) {
		TensorModelDefinitionValidator.Validate(definition);
		if (definition.Capability != TensorCapability.Decision)
			throw new ArgumentException($"Laya requires capability '{TensorCapability.Decision}', not '{definition.Capability}'.", nameof(definition));
		if (definition.RuntimeArchitecture != "laya-modernbert")
			throw new ArgumentException($"Laya requires architecture 'laya-modernbert', not '{definition.RuntimeArchitecture}'.", nameof(definition));
		// Each of the three roles must appear at least once. Duplicate roles are not rejected
		// here.
		foreach(var role in new[] { "model", "tokenizer", "agent-config" })
			if (!definition.Artifacts.Any(artifact => artifact.Role == role))
				throw new ArgumentException($"Laya pack '{definition.Key}' requires artifact role '{role}'.", nameof(definition));
		// CUDA is tested before the general backend rule so that it gets its own message.
		if (definition.SupportedBackends.Contains(TensorBackendKind.Cuda))
			throw new ArgumentException("Laya pack backends cannot include CUDA: ONNX CUDA execution is not yet available.", nameof(definition));
		// An empty backend set is rejected. For example, {Cpu, CoreMl} passes, and {Cpu, Auto}
		// fails because Auto is neither of the two allowed kinds.
		if (definition.SupportedBackends.Count == 0 || definition.SupportedBackends.Any(backend => backend is not (TensorBackendKind.Cpu or TensorBackendKind.CoreMl)))
			throw new ArgumentException("Laya pack backends must be Core ML and/or CPU.", nameof(definition));
	}
}
