/*
 * Configures a Copilot endpoint in BYOK or GitHub Copilot mode, with model, account, relay and
 * authentication settings. It also builds a project isolation fingerprint from these settings.
 */
using System.Collections.Generic;
using System.IO;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmCopilotEndpointMode
{
  BYOK,
  GitHubCopilot,
}

public sealed record LlmCopilotConfiguration(
  LlmCopilotEndpointMode EndpointMode = LlmCopilotEndpointMode.BYOK,
  string? GitHubOwner = null,
  string? GitHubUrl = null,
  IReadOnlyList<string>? AvailableModels = null,
  string? RequestedModel = null,
  LlmAccountOwnerBinding? AccountOwner = null,
  LlmAcpToolRelayConfiguration? ToolRelay = null,
  LlmCopilotAuthenticationConfiguration? Authentication = null
)
{
  public static LlmCopilotConfiguration GitHub(
    LlmAcpToolRelayConfiguration? toolRelay = null,
    LlmCopilotAuthenticationConfiguration? authentication = null
  ) => new(LlmCopilotEndpointMode.GitHubCopilot, ToolRelay: toolRelay, Authentication: authentication);

  public string ProjectIsolationFingerprint
  {
    get
    {
      var parts = new List<string>();
      // Mode, owner, URL and model fields count only in GitHub Copilot mode; in BYOK mode they
      // leave the fingerprint unchanged.
      if (this.EndpointMode == LlmCopilotEndpointMode.GitHubCopilot)
      {
        parts.Add($"mode={this.EndpointMode}");
        if (!string.IsNullOrWhiteSpace(this.GitHubOwner))
        {
          parts.Add($"owner={this.GitHubOwner}");
        }
        if (!string.IsNullOrWhiteSpace(this.GitHubUrl))
        {
          parts.Add($"host={this.GitHubUrl}");
        }
        if (this.AvailableModels is not null)
        {
          // Each listed model adds its own part in list order, so reordering the list changes the
          // fingerprint.
          foreach (var modelName in this.AvailableModels)
          {
            parts.Add($"model={modelName}");
          }
        }
        if (!string.IsNullOrWhiteSpace(this.RequestedModel))
        {
          parts.Add($"requested-model={this.RequestedModel}");
        }
      }
      if (this.AccountOwner is { } accountOwner)
      {
        // Uses the owner's fingerprint when it is not null and its identity otherwise.
        parts.Add($"account-owner={accountOwner.Fingerprint ?? accountOwner.Identity}");
      }
      // GitHub mode always adds at least the mode part, so "BYOK" appears only for BYOK mode with
      // no account owner. Parts are joined with the platform path separator; for example, owner
      // "acme" gives "mode=GitHubCopilot:owner=acme" on Unix and uses ';' on Windows.
      return parts.Count == 0
        ? LlmCopilotEndpointMode.BYOK.ToString()
        : string.Join(Path.PathSeparator, parts);
    }
  }
}
