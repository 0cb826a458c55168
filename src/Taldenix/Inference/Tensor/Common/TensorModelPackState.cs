/*
 * Whether a model pack is not installed, installed, or invalid.
 */
namespace Taldenix.Inference.Tensor.Common;
public enum TensorModelPackState
{
    NotInstalled,
    Installed,
    Invalid,
}
