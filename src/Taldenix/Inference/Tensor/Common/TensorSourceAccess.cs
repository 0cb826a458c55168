namespace Taldenix.Inference.Tensor.Common;

/// <summary>Provides a fresh credential for one exact HTTPS or loopback HTTP origin.</summary>
public delegate Task<TensorSourceCredential?> TensorSourceAccess(Uri origin, CancellationToken cancellationToken);
