namespace Taldenix.Inference.Connect.LLM
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text.Json.Serialization;
    using Taldenix.Inference.Common.Resources;

    /// <summary>
    /// Represents one scoped write of UTF-8 text to an agent-visible file path.
    /// </summary>
    /// <param name="Scope">Callback scope whose working directory defines the writable sandbox.</param>
    /// <param name="Path">Absolute file path to create or replace.</param>
    /// <param name="Text">Text content to write as UTF-8. Newlines are written exactly as supplied.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record LlmAgentTextFileWriteRequest
    {
        /// <summary>
        /// Fields are readonly and set only through the constructor or the validating init
        /// accessors, so a request can never hold a value that skipped validation.
        /// </summary>
        private readonly LlmAgentCallbackScope scope;
        private readonly string path;
        private readonly string text;

        /// <summary>
        /// Initializes a text file write request.
        /// </summary>
        public LlmAgentTextFileWriteRequest(LlmAgentCallbackScope Scope, string Path, string Text)
        {
            // Path uses its own CallerData check rather than Required, so the path rule applies
            // equally to constructed and deserialized requests.
            this.scope = CallerData.Required(Scope);
            this.path = CallerData.Path(Path);
            // Text goes through Required like the scope; whether an empty string is accepted
            // depends on CallerData.Required.
            this.text = CallerData.Required(Text);
        }

        /// <summary>
        /// Gets the callback scope whose working directory defines the writable sandbox.
        /// </summary>
        [JsonRequired]
        public LlmAgentCallbackScope Scope
        {
            get => this.scope;
            // Object initializers and with-expressions reach this accessor, so a copy is
            // revalidated the same way as a new instance.
            init => this.scope = CallerData.Required(value);
        }

        /// <summary>
        /// Gets the absolute file path to create or replace.
        /// </summary>
        [JsonRequired]
        public string Path
        {
            get => this.path;
            init => this.path = CallerData.Path(value);
        }

        /// <summary>
        /// Gets the text content to write as UTF-8.
        /// </summary>
        [JsonRequired]
        public string Text
        {
            get => this.text;
            // Text is kept as given; newlines are not normalized here.
            init => this.text = CallerData.Required(value);
        }

        /// <inheritdoc />
        public override string ToString() => "LlmAgentTextFileWriteRequest { <redacted> }";

        /// <summary>
        /// Deconstructs the request into its components.
        /// </summary>
        public void Deconstruct(out LlmAgentCallbackScope Scope, out string Path, out string Text)
        {
            Scope = this.Scope;
            Path = this.Path;
            Text = this.Text;
        }
    }

    /// <summary>
    /// Represents updated resource availability and registration details returned by file access services.
    /// </summary>
    /// <param name="RegisteredResources">Resources registered by the successful file operation.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record LlmAgentTextFileWriteResult
    {
        /// <summary>
        /// The list is stored through CallerData.List in both the constructor and the init
        /// accessor, so JSON input and direct construction follow one rule.
        /// </summary>
        private readonly IReadOnlyList<InferenceResourceDescriptor> registeredResources;

        /// <summary>
        /// Initializes a text file write result.
        /// </summary>
        public LlmAgentTextFileWriteResult(IReadOnlyList<InferenceResourceDescriptor> RegisteredResources)
        {
            this.registeredResources = CallerData.List(RegisteredResources);
        }

        /// <summary>
        /// Gets the resources registered by the successful file operation.
        /// </summary>
        [JsonRequired]
        public IReadOnlyList<InferenceResourceDescriptor> RegisteredResources
        {
            get => this.registeredResources;
            init => this.registeredResources = CallerData.List(value);
        }

        /// <inheritdoc />
        public override string ToString() => "LlmAgentTextFileWriteResult { <redacted> }";

        /// <summary>
        /// Deconstructs the result into its components.
        /// </summary>
        public void Deconstruct(out IReadOnlyList<InferenceResourceDescriptor> RegisteredResources)
        {
            RegisteredResources = this.RegisteredResources;
        }
    }
}
