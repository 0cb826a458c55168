using System;

namespace Taldenix.Agent.Sdk;

/// Scopes an operation to the user, or optionally to a project.
public readonly record struct SettingsContext(Guid? ProjectId)
{
  /// <summary>
  /// A null ProjectId means the setting applies to the user, not to any project.
  /// </summary>
  public static SettingsContext User => new(default);

  public static SettingsContext ForProject(Guid id)
  {
    // An empty Guid is rejected so that a project scope always names a real project.
    if (id == Guid.Empty)
      throw new ArgumentException("A project ID cannot be empty.", nameof(id));
    return new(id);
  }
}
