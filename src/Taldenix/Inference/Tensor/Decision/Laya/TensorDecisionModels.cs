/*
 * Holds the architecture identifier string for Laya runtime models.
 */
namespace Taldenix.Inference.Tensor.Decision.Laya;

public static class TensorDecisionModels
{
	public const string LayaRuntimeArchitecture = "laya-modernbert";
}
