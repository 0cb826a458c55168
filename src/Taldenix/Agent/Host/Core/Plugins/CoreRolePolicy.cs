using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Host-owned, per-channel occupancy policy for one mandatory core role.</summary>
public sealed record CoreRolePolicy(string RoleId, bool Required, CandidateKey BundledDefault);
