/*
 * Groups a setup identity, tensor configuration, model pack definition and an unload flag into one
 * immutable value.
 */
using System.Collections.Immutable;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Tensor.Common;

public sealed record TensorSetupChanges(
    SetupConfigurationIdentity Identity,
    TensorSetupConfiguration Configuration,
    bool RequiresUnload,
    TensorModelPackDefinition Definition
);
