namespace Taldenix.Agent.Plugin;


using Taldenix.Agent.Sdk;

/// <summary>
/// What an <see cref="IConversationContinuation"/> decided when consulted.
///
/// Three outcomes: nothing to run, nothing to run yet but keep waiting, or a prompt to run now.
/// </summary>
/// <param name="Input">Prompt to run now, or null when there is none.</param>
/// <param name="KeepWaiting">
/// Whether an owner that asked to be consulted should stay so.
/// </param>
public sealed record ContinuationReply(
	PromptInput Input,
	bool KeepWaiting
)
{
	/// <summary>Nothing to run, and stop waiting.</summary>
	public static ContinuationReply None { get; } = new(null!, KeepWaiting: false);

	/// <summary>Nothing to run now, but keep waiting.</summary>
	public static ContinuationReply Wait { get; } = new(null!, KeepWaiting: true);

	/// <summary>Carry on with this prompt now and stop waiting.</summary>
	public static ContinuationReply Run(PromptInput input) => new(input, KeepWaiting: false);
}
