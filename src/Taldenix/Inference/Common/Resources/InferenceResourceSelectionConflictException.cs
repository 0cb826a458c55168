/*
 * Reports a stale resource selection revision along with the expected and actual revisions. Each
 * revision goes through ResourceContract.Nonnegative while the exception is built.
 */
namespace Taldenix.Inference.Common.Resources;

public sealed class InferenceResourceSelectionConflictException(
    long expectedRevision,
    long actualRevision) : Exception("The resource selection revision is stale.")
{
    public long ExpectedRevision { get; } = ResourceContract.Nonnegative(
        expectedRevision,
        nameof(expectedRevision));

    public long ActualRevision { get; } = ResourceContract.Nonnegative(
        actualRevision,
        nameof(actualRevision));
}
