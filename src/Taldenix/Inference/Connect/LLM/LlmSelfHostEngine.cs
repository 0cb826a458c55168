namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// One engine this host runs, for presentation only: the <c>Id</c> is the
/// handle that the application's ILlmSelfHost uses to find the engine,
/// and the display name is what a user sees.
/// </summary>
/// <param name="Id">This host's identifier for the engine.</param>
/// <param name="DisplayName">The label to present to users.</param>
public sealed record LlmSelfHostEngine(string Id, string DisplayName);
