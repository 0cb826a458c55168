using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Taldenix.Inference.Connect.LLM {
        /// <summary>Optional host display metadata for tool-presented content.</summary>
        /// <remarks>Use annotations only as host-owned display hints for the paired presented content block. The Common client validates audience strings when present but does not parse annotations into policy or authorization decisions.</remarks>
        [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
        public sealed record LlmAgentContentAnnotations {
                /// <summary>
                /// All three annotations are optional, and null means the host gave no value.
                /// </summary>
                private readonly Nullable<double> _Priority;
                private readonly Nullable<DateTimeOffset> _LastModified;
                private readonly System.Collections.Generic.IReadOnlyList<string> _Audience;
                /// <summary>Initializes tool-presented content annotations.</summary>
                /// <param name="Audience">Optional audience tags for host display.</param>
                /// <param name="Priority">Optional host display priority.</param>
                /// <param name="LastModified">Optional timestamp from the host.</param>
                /// <remarks>Pass audience values exactly as defined by the host protocol. Priority is an opaque host display number, not a client-side authorization or scheduling policy. LastModified preserves the host timestamp in its original representation when supplied. Omit or pass null for absent annotations.</remarks>
                public LlmAgentContentAnnotations(System.Collections.Generic.IReadOnlyList<string> Audience, Nullable<double> Priority, Nullable<DateTimeOffset> LastModified) {
                        // Priority and LastModified are stored unchecked. Any double is accepted,
                        // including NaN or a negative value.
                        _Priority = Priority;
                        _LastModified = LastModified;
                        // A null Audience stays null, while a non-null list goes through the list
                        // validator. Absent and present-but-empty are kept apart.
                        _Audience = Audience == null ? null : CallerData.List(Audience);
                }
                private System.Type EqualityContract => typeof(LlmAgentContentAnnotations);
                /// <summary>Gets the optional host display priority.</summary>
                /// <remarks>Use the value only as a host-owned display or ranking hint; the Common client does not use it for authorization, scheduling, or content execution.</remarks>
                public Nullable<double> Priority {
                        get => _Priority;
                        init => _Priority = value;
                }
                /// <summary>Gets the optional timestamp supplied by the host for content freshness.</summary>
                /// <remarks>Use the value only as a host timestamp. The Common client preserves the original time representation for diagnostics and host processing.</remarks>
                public Nullable<DateTimeOffset> LastModified {
                        get => _LastModified;
                        init => _LastModified = value;
                }
                /// <summary>Gets the optional audience tags for host display.</summary>
                /// <remarks>Use the value only as host display metadata for tool-presented content. It is not client-enforced access control and should not contain secrets or private routing assumptions.</remarks>
                public System.Collections.Generic.IReadOnlyList<string> Audience {
                        get => _Audience;
                        // Deserialization uses the same null rule as the constructor, so
                        // "Audience": null is kept as an absent value.
                        init => _Audience = value == null ? null : CallerData.List(value);
                }
                /// <summary>Returns redacted diagnostic text for the record.</summary>
                /// <returns>A diagnostic string that omits protocol payload contents.</returns>
                /// <remarks>Callback payloads and prompts are protocol data. Do not rely on this record's generated display members to expose stable or sensitive content.</remarks>
                public override string ToString() {
                        return "LlmAgentContentAnnotations { <redacted> }";
                }
                private bool PrintMembers(System.Text.StringBuilder builder) {
                        RuntimeHelpers.EnsureSufficientExecutionStack();
                        builder.Append("Priority = ");
                        // Printing a Nullable value calls ToString on it, which gives an empty
                        // string when there is no value and needs no null check.
                        builder.Append(Priority.ToString());
                        builder.Append(", LastModified = ");
                        builder.Append(LastModified.ToString());
                        builder.Append(", Audience = ");
                        builder.Append((object?)Audience);
                        return true;
                }
                /// <summary>Returns a hash code generated by the record equality contract.</summary>
                /// <returns>A hash code compatible with <see cref="Equals(LlmAgentContentAnnotations?)"/>.</returns>
                /// <remarks>This value changes if the record's equality-contract members change. Do not persist it as durable caller or routing state.</remarks>
                public override int GetHashCode() {
                        // The hash covers the LastModified value together with its offset, so the
                        // same moment with different offsets hashes differently.
                        return ((EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295
                                + EqualityComparer<Nullable<double>>.Default.GetHashCode(_Priority)) * -1521134295
                                + EqualityComparer<Nullable<DateTimeOffset>>.Default.GetHashCode(_LastModified)) * -1521134295
                                + EqualityComparer<System.Collections.Generic.IReadOnlyList<string>>.Default.GetHashCode(_Audience);
                }
                /// <summary>Determines whether another callback record has the same generated equality values.</summary>
                /// <param name="other">The callback record to compare, or <see langword="null"/>.</param>
                /// <returns><see langword="true"/> when every generated equality member matches; otherwise, <see langword="false"/>.</returns>
                /// <remarks>This method compares generated record values. It does not by itself verify caller authentication or active communication-session ownership.</remarks>
                public bool Equals(LlmAgentContentAnnotations? other) {
                        return ((object)this == other) || (other is not null
                                && EqualityContract == other.EqualityContract
                                && EqualityComparer<Nullable<double>>.Default.Equals(_Priority, other._Priority)
                                && EqualityComparer<Nullable<DateTimeOffset>>.Default.Equals(_LastModified, other._LastModified)
                                && EqualityComparer<System.Collections.Generic.IReadOnlyList<string>>.Default.Equals(_Audience, other._Audience));
                }
                private LlmAgentContentAnnotations(LlmAgentContentAnnotations original) {
                        _Priority = original._Priority;
                        _LastModified = original._LastModified;
                        _Audience = original._Audience;
                }
                /// <summary>Deconstructs the record into its semantic payload fields.</summary>
                /// <param name="Audience">The Audience field.</param>
                /// <param name="Priority">The Priority field.</param>
                /// <param name="LastModified">The LastModified field.</param>
                public void Deconstruct(out System.Collections.Generic.IReadOnlyList<string> Audience, out Nullable<double> Priority, out Nullable<DateTimeOffset> LastModified) {
                        Audience = this.Audience;
                        Priority = this.Priority;
                        LastModified = this.LastModified;
                }
        }
}
