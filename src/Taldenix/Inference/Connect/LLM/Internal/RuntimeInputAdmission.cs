/*
 * Checks a connection so that ACP settings, Copilot settings, runtime launch inputs and Copilot
 * credentials appear only on the transports that own them. Validate checks the settings first,
 * then parses the credential and hands it to ValidateCredential.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>Admission for launcher-owned runtime inputs. Credentials are deliberately unknown.</summary>
internal static class RuntimeInputAdmission {
	/// <summary>Rejects runtime inputs on transports with committed malformed fail-open behavior.</summary>
	internal static void Validate(LlmConnection connection) {
		ArgumentNullException.ThrowIfNull(connection);
		// Example: Acp set with transport GitHubCopilot throws; RuntimeLaunchInputs pass on either
		// runtime transport.
		if ((connection.Acp is not null && connection.Transport != LlmTransport.AgentClientProtocol) || (connection.Copilot is not null && connection.Transport != LlmTransport.GitHubCopilot) || (connection.RuntimeLaunchInputs is not null && !IsRuntimeTransport(connection.Transport))) throw new NotSupportedException("This transport does not accept ACP or Copilot runtime configuration or launch inputs.");
		ValidateCredential(connection.Transport, LlmCredential.Parse(connection.Credential));
	}
	/// <summary>Rejects Copilot-only credentials outside the Copilot transport.</summary>
	internal static void ValidateCredential(LlmTransport transport, LlmCredential? credential) {
		// A null credential passes, since both null-conditional reads give null.
		if (transport != LlmTransport.GitHubCopilot && (credential?.Copilot is not null || credential?.CopilotRuntime is not null)) throw new NotSupportedException("This transport does not accept Copilot runtime credentials.");
	}
	private static bool IsRuntimeTransport(LlmTransport transport) =>
		transport is LlmTransport.GitHubCopilot or LlmTransport.AgentClientProtocol;
}
