namespace Taldenix.Inference.Connect.LLM
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Represents an environment variable value captured by one agent terminal session.
    /// </summary>
    /// <param name="Name">Environment variable name.</param>
    /// <param name="Value">Environment variable value.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record LlmAgentEnvironmentVariable
    {
        private readonly string name;
        private readonly string value;

        /// <summary>
        /// Initializes an environment variable descriptor.
        /// </summary>
        public LlmAgentEnvironmentVariable(string Name, string Value)
        {
            // Name and value use the same Required check, so a variable with a null value is
            // rejected rather than meaning an unset variable.
            this.name = CallerData.Required(Name);
            this.value = CallerData.Required(Value);
        }

        /// <summary>
        /// Gets the environment variable name.
        /// </summary>
        [JsonRequired]
        public string Name
        {
            // Record equality compares these fields, so two descriptors with equal name and value
            // are equal even when they came from different sessions.
            get => this.name;
            init => this.name = CallerData.Required(value);
        }

        /// <summary>
        /// Gets the environment variable value.
        /// </summary>
        [JsonRequired]
        public string Value
        {
            get => this.value;
            init => this.value = CallerData.Required(value);
        }

        /// <inheritdoc />
        public override string ToString() => "LlmAgentEnvironmentVariable { <redacted> }";

        /// <summary>
        /// Deconstructs the descriptor into its components.
        /// </summary>
        public void Deconstruct(out string Name, out string Value)
        {
            Name = this.Name;
            Value = this.Value;
        }
    }

    /// <summary>
    /// Represents parameters used to create one terminal session for a running agent.
    /// </summary>
    /// <param name="Scope">Callback scope whose working directory remains the terminal sandbox.</param>
    /// <param name="Command">Executable command to run inside the sandbox.</param>
    /// <param name="Arguments">Command arguments preserved without shell interpolation.</param>
    /// <param name="Environment">Environment variables available to the command.</param>
    /// <param name="WorkingDirectory">Optional subdirectory under the callback scope working directory.</param>
    /// <param name="OutputByteLimit">Optional maximum retained terminal output bytes.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record LlmAgentTerminalCreateRequest
    {
        /// <summary>
        /// The limit is the only field taken without a CallerData check: null means no limit is
        /// requested, and zero passes through as it is.
        /// </summary>
        private readonly ulong? outputByteLimit;
        private readonly LlmAgentCallbackScope scope;
        private readonly string command;
        private readonly IReadOnlyList<string> arguments;
        private readonly IReadOnlyList<LlmAgentEnvironmentVariable> environment;
        private readonly string workingDirectory;

        /// <summary>
        /// Initializes a terminal creation request.
        /// </summary>
        public LlmAgentTerminalCreateRequest(
            LlmAgentCallbackScope Scope,
            string Command,
            IReadOnlyList<string> Arguments,
            IReadOnlyList<LlmAgentEnvironmentVariable> Environment,
            string WorkingDirectory,
            ulong? OutputByteLimit)
        {
            this.outputByteLimit = OutputByteLimit;
            this.scope = CallerData.Required(Scope);
            this.command = CallerData.Required(Command);
            // Arguments go through CallerData.List and stay a list of separate strings, never one
            // joined command line.
            this.arguments = CallerData.List(Arguments);
            this.environment = CallerData.List(Environment);
            // WorkingDirectory is optional, unlike Scope, so it uses OptionalPath and may stay
            // unset; the sandbox root is still the scope working directory.
            this.workingDirectory = CallerData.OptionalPath(WorkingDirectory);
        }

        /// <summary>
        /// Gets the optional maximum retained terminal output bytes.
        /// </summary>
        public ulong? OutputByteLimit
        {
            get => this.outputByteLimit;
            init => this.outputByteLimit = value;
        }

        /// <summary>
        /// Gets the callback scope whose working directory remains the terminal sandbox.
        /// </summary>
        [JsonRequired]
        public LlmAgentCallbackScope Scope
        {
            get => this.scope;
            init => this.scope = CallerData.Required(value);
        }

        /// <summary>
        /// Gets the executable command to run inside the sandbox.
        /// </summary>
        [JsonRequired]
        public string Command
        {
            get => this.command;
            init => this.command = CallerData.Required(value);
        }

        /// <summary>
        /// Gets the command arguments.
        /// </summary>
        [JsonRequired]
        public IReadOnlyList<string> Arguments
        {
            get => this.arguments;
            init => this.arguments = CallerData.List(value);
        }

        /// <summary>
        /// Gets the environment variables available to the command.
        /// </summary>
        [JsonRequired]
        public IReadOnlyList<LlmAgentEnvironmentVariable> Environment
        {
            get => this.environment;
            init => this.environment = CallerData.List(value);
        }

        /// <summary>
        /// Gets the optional subdirectory under the callback scope working directory.
        /// </summary>
        public string WorkingDirectory
        {
            get => this.workingDirectory;
            init => this.workingDirectory = CallerData.OptionalPath(value);
        }

        /// <inheritdoc />
        public override string ToString() => "LlmAgentTerminalCreateRequest { <redacted> }";

        /// <summary>
        /// Deconstructs the request into its components.
        /// </summary>
        public void Deconstruct(
            out LlmAgentCallbackScope Scope,
            out string Command,
            out IReadOnlyList<string> Arguments,
            out IReadOnlyList<LlmAgentEnvironmentVariable> Environment,
            out string WorkingDirectory,
            out ulong? OutputByteLimit)
        {
            Scope = this.Scope;
            Command = this.Command;
            Arguments = this.Arguments;
            Environment = this.Environment;
            WorkingDirectory = this.WorkingDirectory;
            OutputByteLimit = this.OutputByteLimit;
        }
    }

    /// <summary>
    /// Represents terminal exit state.
    /// </summary>
    /// <param name="ExitCode">Process exit code when the command exited normally.</param>
    /// <param name="Signal">Signal identifier when the command terminated due to a signal.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record LlmAgentTerminalExit
    {
        /// <summary>
        /// Initializes a terminal exit descriptor.
        /// </summary>
        public LlmAgentTerminalExit(int? ExitCode, string Signal)
        {
            // Values are stored as given, with no check that ExitCode and Signal exclude each
            // other.
            this.ExitCode = ExitCode;
            this.Signal = Signal;
        }

        /// <summary>
        /// Gets the process exit code when the command exited normally.
        /// </summary>
        public int? ExitCode { get; init; }

        /// <summary>
        /// Gets the signal identifier when the command terminated due to a signal.
        /// </summary>
        public string Signal { get; init; }

        /// <inheritdoc />
        public override string ToString() => "LlmAgentTerminalExit { <redacted> }";

        /// <summary>
        /// Deconstructs the exit descriptor into its components.
        /// </summary>
        public void Deconstruct(out int? ExitCode, out string Signal)
        {
            ExitCode = this.ExitCode;
            Signal = this.Signal;
        }
    }

    /// <summary>
    /// Represents retained terminal output and truncation state.
    /// </summary>
    /// <param name="Output">Retained UTF-8 terminal output.</param>
    /// <param name="Truncated">True when retained output was limited before all bytes were returned.</param>
    /// <param name="Exit">Terminal exit state when the command has completed.</param>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record LlmAgentTerminalOutput
    {
        private readonly string output;

        /// <summary>
        /// Initializes a terminal output result.
        /// </summary>
        public LlmAgentTerminalOutput(string Output, bool Truncated, LlmAgentTerminalExit Exit)
        {
            // Exit stays nullable and unvalidated because output can be reported before the
            // command has completed.
            this.Exit = Exit;
            // Output is required even when nothing was produced; check CallerData.Required before
            // sending an empty capture.
            this.output = CallerData.Required(Output);
            // Truncated has no backing-field check; a bool defaults to false, which is why it is
            // JsonRequired, so a payload that leaves it out is rejected.
            this.Truncated = Truncated;
        }

        /// <summary>
        /// Gets the terminal exit state when the command has completed.
        /// </summary>
        public LlmAgentTerminalExit Exit { get; init; }

        /// <summary>
        /// Gets the retained UTF-8 terminal output.
        /// </summary>
        [JsonRequired]
        public string Output
        {
            get => this.output;
            init => this.output = CallerData.Required(value);
        }

        /// <summary>
        /// Gets a value indicating whether retained output was limited.
        /// </summary>
        [JsonRequired]
        public bool Truncated { get; init; }

        /// <inheritdoc />
        public override string ToString() => "LlmAgentTerminalOutput { <redacted> }";

        /// <summary>
        /// Deconstructs the output result into its components.
        /// </summary>
        public void Deconstruct(out string Output, out bool Truncated, out LlmAgentTerminalExit Exit)
        {
            Output = this.Output;
            Truncated = this.Truncated;
            Exit = this.Exit;
        }
    }
}
