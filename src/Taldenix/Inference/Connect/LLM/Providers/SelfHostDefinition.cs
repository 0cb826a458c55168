/*
 * Holds the catalog entry for the in-process provider. It has no default endpoint and treats the
 * endpoint as an engine. Its setup first asks the user to pick an engine and then a model.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class SelfHostDefinition
{
	/// <summary>
	/// Because EndpointKind is Engine, the endpoint carries the engine's identifier, and
	/// SelfHostEmbeddingClient rejects a blank one.
	/// </summary>
	public static LlmProviderDefinition Value { get; } = new ()
	{
		Id = "self-host",
		DisplayName = "In-process model",
		Description = "Run a model that this application loads in its own process, such as a Tensor engine.",
		Transport = LlmTransport.SelfHost,
        DefaultEndpoint = string.Empty,
        EndpointKind = LlmProviderEndpointKind.Engine,
        DisplayOrder = 95,
		SetupSteps =
		[
			new SetupStep
			{
				Id = "select-engine",
				Title = "Choose an engine",
				Instructions = "Choose one of the engines this application runs. The application configures and loads each engine.",
				CompletionRequirement = "An engine must be selected.",
				Troubleshooting = "If no engine is listed, add and load one in the application's model settings."
			},
			ProviderDefinitions.SelectModel
		]
	};
}
