using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Taldenix.Inference.Connect.LLM {
        /// <summary>A host-provided option a human can select for a tool action.</summary>
        /// <remarks>The host uses the id as an opaque stable identifier and uses the kind to understand the requested decision semantics. Empty string identifiers and unknown fields are rejected.</remarks>
        [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
        public sealed record LlmAgentPermissionChoice {
                /// <summary>
                /// Id, Label and Kind are readonly and are set only through the validators, so a
                /// constructed choice always holds a non-empty Id, a non-null Label and a Kind that
                /// passed the check.
                /// </summary>
                private readonly string _Id;
                private readonly string _Label;
                private readonly LlmAgentPermissionChoiceKind _Kind;
                /// <summary>Initializes the permission choice value.</summary>
                /// <param name="Id">The stable choice identifier. Use a non-empty opaque value.</param>
                /// <param name="Label">The human-readable label for this choice.</param>
                /// <param name="Kind">The stable semantic choice kind.</param>
                /// <remarks>Identifiers and enum values are protocol data and should not depend on label text or value naming. All required payload fields must be non-null; identifiers must be non-empty.</remarks>
                public LlmAgentPermissionChoice(string Id, string Label, LlmAgentPermissionChoiceKind Kind) {
                        // The Id check is stricter than Required: it also rejects the empty
                        // string, because the host uses the Id as its decision key.
                        _Id = CallerData.Id(Id);
                        _Label = CallerData.Required(Label);
                        // Kind is a value type, so it cannot be null. The ChoiceKind check runs
                        // instead, because JSON or a cast can supply an enum number that has no
                        // named member.
                        _Kind = CallerData.ChoiceKind(Kind);
                }
                private System.Type EqualityContract => typeof(LlmAgentPermissionChoice);
                /// <summary>Gets the stable choice identifier.</summary>
                /// <remarks>The host uses this value as the selected decision key. It should not contain prompt text, path text, or other mutable display content.</remarks>
                [JsonRequired]
                public string Id {
                        get => _Id;
                        // JSON deserialization goes through this accessor, so an empty "Id" in the
                        // payload is rejected in the same way as a constructor argument.
                        init => _Id = CallerData.Id(value);
                }
                /// <summary>Gets the human-readable label for this choice.</summary>
                /// <remarks>The host can display the value to an approval or policy-review user interface. Do not infer behavior from localized or caller-owned label text.</remarks>
                [JsonRequired]
                public string Label {
                        get => _Label;
                        // Label only has to be non-null. An empty label is accepted, unlike an
                        // empty Id.
                        init => _Label = CallerData.Required(value);
                }
                /// <summary>Gets the stable semantic choice kind.</summary>
                /// <remarks>The host uses this value to understand the semantic decision being offered, although host policy still controls whether a choice is available or allowed.</remarks>
                [JsonRequired]
                public LlmAgentPermissionChoiceKind Kind {
                        get => _Kind;
                        init => _Kind = CallerData.ChoiceKind(value);
                }
                /// <summary>Returns redacted diagnostic text for the record.</summary>
                /// <returns>A diagnostic string that omits protocol payload contents.</returns>
                /// <remarks>Callback payloads and prompts are protocol data. Do not rely on this record's generated display members to expose stable or sensitive content.</remarks>
                public override string ToString() {
                        // Returning fixed text keeps the label and the id out of logs.
                        return "LlmAgentPermissionChoice { <redacted> }";
                }
                private bool PrintMembers(System.Text.StringBuilder builder) {
                        RuntimeHelpers.EnsureSufficientExecutionStack();
                        builder.Append("Id = ");
                        builder.Append((object?)Id);
                        builder.Append(", Label = ");
                        builder.Append((object?)Label);
                        builder.Append(", Kind = ");
                        builder.Append((object?)Kind);
                        return true;
                }
                /// <summary>Returns a hash code generated by the record equality contract.</summary>
                /// <returns>A hash code compatible with <see cref="Equals(LlmAgentPermissionChoice?)"/>.</returns>
                /// <remarks>This value changes if the record's equality-contract members change. Do not persist it as durable caller or routing state.</remarks>
                public override int GetHashCode() {
                        // Id comes first in the hash, then Label, then Kind. Two choices with the
                        // same Id but different labels are not equal.
                        return ((EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295
                                + EqualityComparer<string>.Default.GetHashCode(_Id)) * -1521134295
                                + EqualityComparer<string>.Default.GetHashCode(_Label)) * -1521134295
                                + EqualityComparer<LlmAgentPermissionChoiceKind>.Default.GetHashCode(_Kind);
                }
                /// <summary>Determines whether another callback record has the same generated equality values.</summary>
                /// <param name="other">The callback record to compare, or <see langword="null"/>.</param>
                /// <returns><see langword="true"/> when every generated equality member matches; otherwise, <see langword="false"/>.</returns>
                /// <remarks>This method compares generated record values. It does not by itself verify caller authentication or active communication-session ownership.</remarks>
                public bool Equals(LlmAgentPermissionChoice? other) {
                        return ((object)this == other) || (other is not null
                                && EqualityContract == other.EqualityContract
                                && EqualityComparer<string>.Default.Equals(_Id, other._Id)
                                && EqualityComparer<string>.Default.Equals(_Label, other._Label)
                                && EqualityComparer<LlmAgentPermissionChoiceKind>.Default.Equals(_Kind, other._Kind));
                }
                /// <summary>
                /// A with-expression copies the fields as they are and reruns validation only on
                /// the members it assigns through init.
                /// </summary>
                private LlmAgentPermissionChoice(LlmAgentPermissionChoice original) {
                        _Id = original._Id;
                        _Label = original._Label;
                        _Kind = original._Kind;
                }
                /// <summary>Deconstructs the record into its semantic payload fields.</summary>
                /// <param name="Id">The Id field.</param>
                /// <param name="Label">The Label field.</param>
                /// <param name="Kind">The Kind field.</param>
                public void Deconstruct(out string Id, out string Label, out LlmAgentPermissionChoiceKind Kind) {
                        Id = this.Id;
                        Label = this.Label;
                        Kind = this.Kind;
                }
        }
}
