namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// One normalised Antigravity CLI transcript event.
/// </summary>
internal abstract partial record AntigravityEvent;
