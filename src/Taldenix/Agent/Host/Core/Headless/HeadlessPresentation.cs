using Taldenix.Agent.Host.Core.Plugins;

using Taldenix.Agent.Sdk;

using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Taldenix.Agent.Host.Core.Headless;

/// <summary>

/// Marks a host whose presentation surface is headless.

/// </summary>

public sealed class HeadlessPresentation

{

}

/// <summary>

/// Composition for headless presentation.

/// </summary>

public static class HeadlessPresentationComposition

{

/// <summary>

/// Registers the headless dialogs and the browser that hands addresses to the prompt queue.

/// </summary>

/// <param name="services">The service collection.</param>

public static IServiceCollection AddHeadlessPresentation(

this IServiceCollection services)

{

// HeadlessBrowser is registered once and both interfaces resolve to it, so opens and browser opens
// share one instance.
ArgumentNullException.ThrowIfNull(services);

services.AddSingleton<HeadlessPresentation>();

services.AddSingleton<IPluginDialogs, HeadlessDialogs>();

services.AddSingleton<HeadlessBrowser>();

// The headless browser replaces whichever external browser and opener were registered before.

services.Replace(ServiceDescriptor.Singleton<IExternalBrowser>(static provider => provider.GetRequiredService<HeadlessBrowser>()));

// Replace removes only the first earlier registration of each service type; calling this after the
// normal browser registration is what makes it take effect.
services.Replace(ServiceDescriptor.Singleton<IExternalOpen>(static provider => provider.GetRequiredService<HeadlessBrowser>()));

return services;

}

}
