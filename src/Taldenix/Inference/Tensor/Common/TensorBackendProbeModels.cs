/*
 * Defines immutable records for a request to probe a tensor backend and for the results reported
 * back. The request constructor checks its inputs before storing them. It rejects an empty
 * operation GUID, blank implementation or target identifiers, and null candidate entries. The
 * capability and presence records use nullable booleans, so they can hold a third state beyond
 * true and false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Taldenix.Inference.Tensor.Common
{
    public sealed record TensorBackendProbeRequest
    {
        public TensorBackendProbeRequest(
            Guid operationId,
            string implementationId,
            TensorBackendKind requestedBackend,
            string targetRid,
            TensorSharpBuildIdentity? expectedTensorSharpBuild = null,
            IReadOnlyList<TensorNativeCandidate>? nativeCandidates = null)
        {
            if (operationId == Guid.Empty)
            {
                throw new ArgumentException("A probe operation requires a nonempty identity.", nameof(operationId));
            }
            ArgumentException.ThrowIfNullOrWhiteSpace(implementationId);
            ArgumentException.ThrowIfNullOrWhiteSpace(targetRid);
            OperationId = operationId;
            ImplementationId = implementationId;
            RequestedBackend = requestedBackend;
            TargetRid = targetRid;
            ExpectedTensorSharpBuild = expectedTensorSharpBuild;
            // Copies the caller's list into a new array wrapped read-only, so later changes to the
            // caller's list do not reach the request. A null list stays null rather than becoming
            // empty.
            NativeCandidates = nativeCandidates is null
                ? null
                : Array.AsReadOnly(nativeCandidates.ToArray());
            // This check runs on the stored copy, so the list that was checked is the one kept.
            // One null entry rejects the whole request.
            if (NativeCandidates?.Any(candidate => candidate is null) == true)
            {
                throw new ArgumentException(
                    "A native candidate list cannot contain null entries.",
                    nameof(nativeCandidates));
            }
        }

        public Guid OperationId { get; }
        public string ImplementationId { get; }
        public TensorBackendKind RequestedBackend { get; }
        public string TargetRid { get; }
        public TensorSharpBuildIdentity? ExpectedTensorSharpBuild { get; }
        public IReadOnlyList<TensorNativeCandidate>? NativeCandidates { get; }
    }

    public sealed record TensorBackendDeviceCapability(
        TensorBackendKind Backend,
        bool? IsAvailable);

    public sealed record TensorNativeCandidatePresence(
        string CandidateId,
        bool? IsInstalled);

    public sealed record TensorBackendCandidateDiagnostic(
        string CandidateId,
        TensorBackendProbePhase Phase,
        string Code,
        string Message,
        bool NativeStateMayRemain = false);
}
