using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// A file scope the host created and owns: the plugin-facing <see cref="IFileScope"/> operations,
/// plus disposal, which closes the scope and every watch opened through it.
/// </summary>
public interface IManagedFileScope : IFileScope, IDisposable
{
}
