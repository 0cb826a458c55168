namespace Taldenix.Inference.Connect.LLM;

// No [JsonDerivedType] here: each context that carries a policy names its variants itself
// (ConnectLlmJson's modifier, 114's RuntimePolicyJsonConverter), and a converter cannot serve a
// type whose attributes also declare polymorphism.
public abstract partial record LlmAgentRuntimePolicy;
