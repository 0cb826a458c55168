/*
 * Specializes ProviderViewState for AppearanceViewState, passing the base its source-generated
 * JSON type metadata.
 */
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Theming;

public sealed class AppearanceViews() : ProviderViewState<AppearanceViewState>(AppearanceViewJson.Default.AppearanceViewState);
