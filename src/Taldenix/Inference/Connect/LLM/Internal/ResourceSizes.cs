/*
 * Looks up the resources that chat messages point to and turns them into an estimated token count.
 * ResolveAsync reads each distinct reference once through the resource reader. References gathers
 * the references from one message. Tokens sums AttachmentTokens estimates over the resolved
 * descriptors, so ResolveAsync's result is what Tokens later takes as its resources argument.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;
using System.Collections.Frozen;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

/// <summary>Resolves resource byte counts once per estimate.</summary>
internal static class ResourceSizes {
	internal static IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> None { get; } = FrozenDictionary<InferenceResourceReference, InferenceResourceDescriptor>.Empty;

	/// <param name="access">Resource reader.</param>
	/// <param name="references">Exact equal resource references.</param>
	/// <param name="cancellationToken">Cancellation signal.</param>
	/// <returns>Resolved descriptors.</returns>
	internal static async Task<IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor>> ResolveAsync(IInferenceResourceAccess access, IEnumerable<InferenceResourceReference> references, CancellationToken cancellationToken) {
		Dictionary<InferenceResourceReference, InferenceResourceDescriptor> descriptors = [];
		// The ContainsKey check makes a repeated reference cost only one GetAsync call; reads run
		// one after another in enumeration order, and a failing read ends the loop with its
		// exception.
		foreach (InferenceResourceReference id in references) if (!descriptors.ContainsKey(id)) descriptors[id] = await access.GetAsync(id, cancellationToken).ConfigureAwait(false);
		return descriptors;
	}

	/// <summary>
	/// Resource attachments come first, then session-resource parts of tool outputs; duplicates are
	/// kept here.
	/// </summary>
	internal static IEnumerable<InferenceResourceReference> References(LlmChatMessage message) =>
		message.Attachments.OfType<LlmResourceAttachment>().Select(attachment => attachment.Resource).Concat(message.ToolResults.OfType<LlmToolResult>().SelectMany(result => result.Output.Parts).OfType<LlmToolOutputSessionResource>().Select(part => part.Resource));

	internal static long Tokens(IEnumerable<LlmChatMessage> counted, IEnumerable<LlmChatMessage> all, IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources) {
		HashSet<InferenceResourceReference> referenced = [.. all.SelectMany(References)];
		// Counts each distinct reference in the counted messages, plus resolved resources that no
		// message in all refers to. Example: counted refers to A twice, all refers to A and B,
		// resources holds A, B, C: A and C are counted.
		long tokens = 0; foreach (InferenceResourceReference reference in counted.SelectMany(References).Distinct().Concat(resources.Keys.Where(reference => !referenced.Contains(reference)))) {
			// References with no descriptor add nothing; checked makes an overflowing sum throw
			// OverflowException.
			InferenceResourceDescriptor? descriptor = resources.GetValueOrDefault(reference); if (descriptor is not null) tokens = checked(tokens + AttachmentTokens.Estimate(descriptor.ContentType, descriptor.Bytes));
		}
		return tokens;
	}
}
