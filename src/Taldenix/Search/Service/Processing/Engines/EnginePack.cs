/*
 * Pairs a tensor model pack definition with the folder it is stored in.
 */
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Search.Service.Processing.Engines;

internal sealed record EnginePack(
    TensorModelPackDefinition Definition,
    string Folder);
