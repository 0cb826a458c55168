namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Raised when a model source rejects or cannot serve a request.
/// </summary>
public sealed class TensorSourceException : IOException
{
	/// <summary>
	/// Keeps the source state and a machine-readable code beside the message so callers can map the
	/// failure into setup issues.
	/// </summary>
	public TensorSourceException(TensorSourceState state, string code, string message)
		: base(message)
	{
		State = state;
		Code = code;
	}

	public TensorSourceState State { get; }

	public string Code { get; }
}
