/*
 * Invokes the optional admission callback before and after the read, returning the value only if
 * both calls pass.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LlmConstructionAdmission
{
    internal static T Read<T>(Action? admission, Func<T> read)
    {
        admission?.Invoke();
        var value = read();
        admission?.Invoke();
        return value;
    }
}
