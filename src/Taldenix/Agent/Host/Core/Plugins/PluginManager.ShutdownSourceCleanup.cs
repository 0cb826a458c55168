/*
 * Closes the plugin manager, then removes duplicate sources, returning one task that covers both
 * steps.
 */
using System.Collections.Immutable;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Ui;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
{
internal Task CaptureManagementBeforeStopped()
{
	// Unwrap flattens the async continuation, so callers wait for removal to finish rather than
	// just start.
	return CloseAsync().ContinueWith(async (Task completed) =>
	{
		// Awaiting the finished close rethrows its fault or cancellation, which skips duplicate
		// removal when closing fails.
		await completed.ConfigureAwait(false);
		await antecedents.RemoveDuplicateSourcesAsync(cancellationToken).ConfigureAwait(false);
	}, TaskScheduler.Default).Unwrap();
}
}
