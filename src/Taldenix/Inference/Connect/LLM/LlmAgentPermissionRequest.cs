using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Taldenix.Inference.Connect.LLM {
        /// <summary>A caller-targeted request to present permission choices for one tool action.</summary>
        /// <remarks>The host can display the action and choices to a human or approval system, then return the selected choice or a cancellation result. The request carries non-empty host-provided choices; unknown members are rejected.</remarks>
        [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
        public sealed record LlmAgentPermissionRequest {
                /// <summary>
                /// Choices holds the validated list, and because the type is IReadOnlyList, callers
                /// cannot add or remove choices through this record.
                /// </summary>
                private readonly LlmAgentCallbackScope _Scope;
                private readonly LlmAgentToolPresentation _Tool;
                private readonly System.Collections.Generic.IReadOnlyList<LlmAgentPermissionChoice> _Choices;
                /// <summary>Initializes the permission request.</summary>
                /// <param name="Scope">The caller identity and communication boundary used to route the callback.</param>
                /// <param name="Tool">The host-presented tool action summary.</param>
                /// <param name="Choices">The non-empty host-provided choices the user can choose from.</param>
                /// <remarks>Pass validated scope, presentation, and non-empty choice data. All required payload fields must be non-null; choice lists must be present and non-empty.</remarks>
                public LlmAgentPermissionRequest(LlmAgentCallbackScope Scope, LlmAgentToolPresentation Tool, System.Collections.Generic.IReadOnlyList<LlmAgentPermissionChoice> Choices) {
                        _Scope = CallerData.Required(Scope);
                        _Tool = CallerData.Required(Tool);
                        // The Choices validator rejects both a null list and an empty one. A
                        // permission prompt with no options cannot be built.
                        _Choices = CallerData.Choices(Choices);
                }
                private System.Type EqualityContract => typeof(LlmAgentPermissionRequest);
                /// <summary>Gets the caller identity and communication boundary used to route the callback.</summary>
                /// <remarks>Use the value to associate the callback with a caller identity and key-scoped communication boundary.</remarks>
                [JsonRequired]
                public LlmAgentCallbackScope Scope {
                        get => _Scope;
                        init => _Scope = CallerData.Required(value);
                }
                /// <summary>Gets the host-presented tool action summary.</summary>
                /// <remarks>Use the value to let the host show a bounded local presentation of the action. Presentation data is untrusted host-owned text or path metadata and should not be treated as authorization by itself.</remarks>
                [JsonRequired]
                public LlmAgentToolPresentation Tool {
                        get => _Tool;
                        init => _Tool = CallerData.Required(value);
                }
                /// <summary>Gets the non-empty host-provided choices the user can choose from.</summary>
                /// <remarks>Use the value to present host-owned permission choices to the local user. Choice identifiers are opaque protocol values and should not be parsed for authorization unless your caller defines that contract.</remarks>
                [JsonRequired]
                public System.Collections.Generic.IReadOnlyList<LlmAgentPermissionChoice> Choices {
                        get => _Choices;
                        // JSON deserialization assigns through this accessor, so a "Choices": []
                        // payload fails here rather than later, when the host displays it.
                        init => _Choices = CallerData.Choices(value);
                }
                /// <summary>Returns redacted diagnostic text for the record.</summary>
                /// <returns>A diagnostic string that omits protocol payload contents.</returns>
                /// <remarks>Callback payloads and prompts are protocol data. Do not rely on this record's generated display members to expose stable or sensitive content.</remarks>
                public override string ToString() {
                        return "LlmAgentPermissionRequest { <redacted> }";
                }
                private bool PrintMembers(System.Text.StringBuilder builder) {
                        RuntimeHelpers.EnsureSufficientExecutionStack();
                        builder.Append("Scope = ");
                        builder.Append((object?)Scope);
                        builder.Append(", Tool = ");
                        builder.Append((object?)Tool);
                        builder.Append(", Choices = ");
                        // Appending the list prints the collection object rather than each choice.
                        builder.Append((object?)Choices);
                        return true;
                }
                /// <summary>Returns a hash code generated by the record equality contract.</summary>
                /// <returns>A hash code compatible with <see cref="Equals(LlmAgentPermissionRequest?)"/>.</returns>
                /// <remarks>This value changes if the record's equality-contract members change. Do not persist it as durable caller or routing state.</remarks>
                public override int GetHashCode() {
                        // EqualityComparer.Default compares the Choices list as a reference unless
                        // the list type overrides Equals, so two requests with equal but separate
                        // lists can produce different hashes.
                        return ((EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295
                                + EqualityComparer<LlmAgentCallbackScope>.Default.GetHashCode(_Scope)) * -1521134295
                                + EqualityComparer<LlmAgentToolPresentation>.Default.GetHashCode(_Tool)) * -1521134295
                                + EqualityComparer<System.Collections.Generic.IReadOnlyList<LlmAgentPermissionChoice>>.Default.GetHashCode(_Choices);
                }
                /// <summary>Determines whether another callback record has the same generated equality values.</summary>
                /// <param name="other">The callback record to compare, or <see langword="null"/>.</param>
                /// <returns><see langword="true"/> when every generated equality member matches; otherwise, <see langword="false"/>.</returns>
                /// <remarks>This method compares generated record values. It does not by itself verify caller authentication or active communication-session ownership.</remarks>
                public bool Equals(LlmAgentPermissionRequest? other) {
                        return ((object)this == other) || (other is not null
                                && EqualityContract == other.EqualityContract
                                && EqualityComparer<LlmAgentCallbackScope>.Default.Equals(_Scope, other._Scope)
                                && EqualityComparer<LlmAgentToolPresentation>.Default.Equals(_Tool, other._Tool)
                                && EqualityComparer<System.Collections.Generic.IReadOnlyList<LlmAgentPermissionChoice>>.Default.Equals(_Choices, other._Choices));
                }
                /// <summary>
                /// The copy shares the same Choices list instance with the original.
                /// </summary>
                private LlmAgentPermissionRequest(LlmAgentPermissionRequest original) {
                        _Scope = original._Scope;
                        _Tool = original._Tool;
                        _Choices = original._Choices;
                }
                /// <summary>Deconstructs the record into its semantic payload fields.</summary>
                /// <param name="Scope">The Scope field.</param>
                /// <param name="Tool">The Tool field.</param>
                /// <param name="Choices">The Choices field.</param>
                public void Deconstruct(out LlmAgentCallbackScope Scope, out LlmAgentToolPresentation Tool, out System.Collections.Generic.IReadOnlyList<LlmAgentPermissionChoice> Choices) {
                        Scope = this.Scope;
                        Tool = this.Tool;
                        Choices = this.Choices;
                }
        }
}
