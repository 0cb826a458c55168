/*
 * Holds the editable draft for configuring a tensor inference implementation: which model pack,
 * which backend, and, when a resolver is supplied, where an outside model's artifacts come from.
 * CreateSteps and CreateActions rebuild the setup form and action list from the current draft. The
 * Select and Edit callbacks validate input and change the draft through EditDraft. Any accepted
 * source edit drops the resolved pack and the model, so Resolve must be called again with a fresh
 * evaluation. Backend probes are versioned under one lock: ReserveBackendCheck hands out a
 * revision, each draft edit bumps it, and PublishBackendCheck discards results whose revision is
 * stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using TensorSharp;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Draft state for one setup session, built internally from a definition, a listing of known packs,
/// an optional saved configuration, and optional probe, instance and resolver capabilities.
/// </summary>
public sealed class TensorSettings : InferenceSettings<TensorSetupChanges> {
	/// <summary>
	/// Saved configuration being edited; it is null when creating, despite the non-nullable type,
	/// so reads go through null-conditional checks.
	/// </summary>
	private readonly TensorSetupConfiguration _original;
	private readonly bool _hasBackendProbe;
	private readonly bool _hasInstance;
	private readonly TensorBackendKind? _instanceBackend;
	private readonly bool _hasResolver;
	private readonly bool _hasSource;
	/// <summary>
	/// Artifact requirements from the resolver; the first entry is treated as the primary artifact,
	/// and each further one gets its own companion location field.
	/// </summary>
	private readonly IReadOnlyList<TensorArtifactRequirement> _requirements;
	/// <summary>
	/// When set, companion keys starting with this prefix are additional shards managed by the
	/// repeatable group rather than fixed requirement roles.
	/// </summary>
	private readonly string? _additionalArtifactRolePrefix;
	private TensorModelKey? _model;
	private TensorBackendKind _backend;
	private string _repository;
	private string _sourceRevision;
	private string _variant;
	private string _locationKind;
	private string _localPath;
	private Uri? _sourceUrl;
	private string _license;
	private string _sha256;
	private long? _length;
	/// <summary>
	/// Companion locations keyed by requirement role or shard key, compared ordinally; values are
	/// raw path or URL text that EditSource checks with ParseLocation.
	/// </summary>
	private readonly Dictionary<string, string> _companions;
	/// <summary>
	/// Guards the probe revision and availability, and also wraps every draft edit, so an edit and
	/// a probe publish cannot interleave.
	/// </summary>
	private readonly object _backendCheckGate = new();
	/// <summary>
	/// Increments on each reservation and each draft edit; a probe result is kept only if this
	/// still equals the revision that probe reserved.
	/// </summary>
	private long _backendCheckRevision;
	private TensorBackendAvailability? _backendAvailability;

	internal TensorSettings(
		InferenceSetupDefinition definition,
		SetupConfigurationIdentity identity,
		TensorModelListing listing,
		TensorSetupConfiguration? existing,
		bool hasBackendProbe,
		TensorBackendKind? instanceBackend,
		ITensorModelResolver? resolver
	) : base(definition, identity) {
		// Edit intent and a saved configuration must come together. Editing without one, supplying
		// one for a non-edit intent, or supplying one saved by another implementation all throw.
		if ((identity.Intent == SetupChangeIntent.Edit) != (existing is not null) ||
			existing is not null && existing.ImplementationId != definition.Implementation.Id) throw new ArgumentException("An edit requires the matching saved Tensor configuration.", nameof(existing));
		Listing = listing; _original = existing!; _hasBackendProbe = hasBackendProbe;
		_hasInstance = instanceBackend.HasValue; _instanceBackend = instanceBackend;
		_hasResolver = resolver is not null; _hasSource = resolver?.Source is not null;
		_requirements = resolver?.Requirements ?? Array.Empty<TensorArtifactRequirement>();
		_additionalArtifactRolePrefix = resolver?.AdditionalArtifactRolePrefix;
		_repository = string.Empty; _sourceRevision = string.Empty; _variant = string.Empty; _localPath = string.Empty; _license = string.Empty; _sha256 = string.Empty;
		// The default location kind is repository only when the resolver exposes a source, and a
		// local file otherwise; IsDraftDirty and SelectModel compare against the same default.
		_locationKind = _hasSource ? "repository" : "file";
		_companions = new(StringComparer.Ordinal);
		// An edit starts from the saved model and backend; a new draft starts with no model and
		// the Auto backend.
		_model = existing?.Model;
		_backend = existing?.Backend ?? TensorBackendKind.Auto;
		Status = new() { Configured = SetupObservation.NotApplicable, Verified = SetupObservation.NotApplicable, Ready = SetupObservation.NotApplicable };
	}
	internal TensorModelListing Listing { get; set; }
	internal TensorModelKey? Model => _model;
	internal TensorBackendKind Backend => _backend;
	internal string Repository => _repository;
	internal string SourceRevision => _sourceRevision;
	internal TensorBackendAvailability? BackendAvailability { get { lock (_backendCheckGate) return _backendAvailability; } }
	/// <summary>
	/// Reserving bumps the revision, so any probe already running becomes stale. The request
	/// carries a fresh id, the implementation id, the draft backend and the process runtime
	/// identifier.
	/// </summary>
	internal (long Revision, TensorBackendProbeRequest Request) ReserveBackendCheck() { lock (_backendCheckGate) return (++_backendCheckRevision, new(Guid.NewGuid(), Definition.Implementation.Id, _backend, System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier, null, null)); }
	/// <summary>
	/// Cancellation is checked inside the lock, so a canceled probe throws rather than publishing.
	/// Example: a probe reserves revision 5, the user then edits the draft so the revision becomes
	/// 6, and publishing with 5 returns false and leaves availability cleared.
	/// </summary>
	internal bool PublishBackendCheck(long revision, TensorBackendAvailability? observation, CancellationToken token) { lock (_backendCheckGate) { token.ThrowIfCancellationRequested(); if (revision != _backendCheckRevision) return false; _backendAvailability = observation; return true; } }
	internal TensorModelPackDefinition? Resolved { get; private set; }
	internal TensorModelEvaluation? Evaluation { get; private set; }
	internal TensorModelObservation? InstanceObservation { get; set; }

	/// <summary>
	/// Builds a single step holding a selection section, an advanced section describing the chosen
	/// pack and, only with a resolver, a section for locating models elsewhere. The step's action
	/// ids come from CreateActions, so the form and the actions stay in step.
	/// </summary>
	protected override IReadOnlyList<SetupStep> CreateSteps() {
		string repository = _repository, revision = _sourceRevision;
		TensorModelPackDefinition? selection = SelectedDefinition();
		// The expert placement row appears only when the instance reports a placement. Example: 30
		// of 40 layers on the accelerator reads as experts of 30 of 40 layers on the GPU, with the
		// other 10 on the CPU; 40 of 40 uses the all-layers wording.
		List<SetupSection> sections = new() {
			new("model", "Selection", [
			new SetupChoiceField(new("model", "Model pack") { IsRequired = true }, _model?.ToString() ?? string.Empty, string.Empty, SelectModel, false, SetupSideEffect.None, new SetupChoiceCapabilities(InferenceSupport.Supported, InferenceSupport.Supported, InferenceSupport.Unsupported), SelectedState() == SetupInstallState.Installed),
			.. selection is null ? Array.Empty<SetupField>() : new SetupField[] { new SetupInstallStatusField(new("install-status", "Install state") { IsReadOnly = true }, InstallStatus(selection)) },
			new SetupChoiceField(new("backend", "Runs on") { IsRequired = true, HelpText = "Supported backend names are not a hardware availability guarantee. Load confirms actual runtime availability." }, _backend.ToString(), TensorBackendKind.Auto.ToString(), SelectBackend, false, SetupSideEffect.None, null, true),
			Observation("backend-availability", "Backend availability", BackendAvailability?.Reason ?? "Unknown. Run Check backend prerequisites explicitly."),
			.. InstanceObservation?.ExpertPlacement is { } placement
				? new SetupField[] { Observation("expert-placement", "Experts on the GPU", placement.AcceleratorLayers == placement.Layers
					? $"Routed experts of all {placement.Layers} layers are on the GPU."
					: $"Routed experts of {placement.AcceleratorLayers} of {placement.Layers} layers are on the GPU; the other {placement.Layers - placement.AcceleratorLayers} run on the CPU from the model file.") }
				: Array.Empty<SetupField>()
			] ),
			new("model-definition", "Model definition (what the pack contains, not whether it is downloaded)", new[] {
				Observation("pack-details", "Contents", selection is null ? "No resolved pack selected." : $"{selection.Artifacts.Count} artifacts; {SetupByteSize.Format(selection.Artifacts.Sum(artifact => artifact.Length))}; license: {selection.License}. Installation does not support resume."),
				Observation("pack-artifacts", "Files and provenance", selection is null ? "No resolved pack selected." : string.Join(Environment.NewLine, selection.Artifacts.Select(artifact => $"{artifact.Role}: {artifact.RelativePath}; {SetupByteSize.Format(artifact.Length)}; " + (artifact.Provenance is { } source ? (source.Repository is null ? source.Origin.ToString() : source.Repository + "@" + source.Revision) + "; " + source.License : "Source provenance not supplied by the host.")))),
			}, IsAdvanced: true),
		};
		// The source fields below write to the draft through EditSource or EditDraft, and each
		// accepted change clears the current resolution.
		if (_hasResolver) {
			var elsewhere = new List<SetupField> {
				new SetupChoiceField(new("location-kind", "Location type"), _locationKind, _hasSource ? "repository" : "file", value => EditSource("location-kind", value), false, SetupSideEffect.None, null, true),
				new SetupTextField(new("local-path", "Absolute model path") { IsVisible = _locationKind is "file" or "folder", HelpText = "Required for Inspect and Import. A folder is inspected only at its top level. Selecting a file does not grant discovery of adjacent files." }, _localPath, string.Empty, value => EditSource("local-path", value), pathSelection: _locationKind == "folder" ? SetupPathSelectionKind.Folder : SetupPathSelectionKind.File),
				new SetupUriField(new("source-url", "Artifact URL") { IsVisible = _locationKind == "url", HelpText = "Required for Inspect and Import. Use a durable HTTPS URL. The host supplies credentials separately." }, _sourceUrl, null, value => EditDraft(() => { _sourceUrl = value; ClearResolution(); })),
				new SetupTextField(new("folder-primary", "Primary artifact filename") { IsVisible = _locationKind == "folder", HelpText = "Optional when exactly one model matches this family's format; required for ambiguous folders or split GGUF." }, _variant, string.Empty, value => EditSource("variant", value)),
				new SetupTextField(new("source-license", "Artifact license") { HelpText = "Required for Import. Declare the actual license for these artifacts; the library never invents a license." }, _license, string.Empty, value => EditSource("source-license", value)),
				new SetupTextField(new("source-sha256", "Expected primary SHA-256") { IsVisible = _locationKind != "repository", HelpText = "Optional before Import. Import computes a content hash but does not authenticate its publisher." }, _sha256, string.Empty, value => EditSource("source-sha256", value)),
				new SetupIntegerField(new("source-length", "Expected primary length (bytes)") { IsVisible = _locationKind != "repository" }, _length, null, value => EditDraft(() => { _length = value; ClearResolution(); }), 0),
			};
			// Requirements after the first become fields with id companion-{Role}, and EditSource
			// strips that prefix back to the role key. Optional roles mention the folder filename
			// only when one is set; required ones show their default location or ask for explicit
			// input.
			if (_requirements.Count > 1) elsewhere.AddRange(_requirements.Skip(1).Select(requirement => {
				var roleId = $"companion-{requirement.Role}";
				return (SetupField)new SetupTextField(new(roleId, $"{requirement.Role} location") { HelpText = requirement.IsOptional
						? $"Optional. Absolute file path or HTTPS URL." + (requirement.FileName.Length == 0 ? string.Empty : $" Folder filename: {requirement.FileName}.")
						: $"Optional absolute file path or HTTPS URL override. Folder filename: {requirement.FileName}" + (requirement.Default is null ? ". Otherwise provide this artifact explicitly." : $". Default: {requirement.Default.Location}") }, _companions.GetValueOrDefault(requirement.Role, string.Empty), string.Empty,
						value => EditSource(roleId, value), pathSelection: SetupPathSelectionKind.File);
			}));
			// Repository, revision and variant are searchable fields with network side effects.
			// Revision is enabled only after a repository is chosen, and variant only after both.
			if (_hasSource && _locationKind == "repository") elsewhere.AddRange(new SetupField[] {
				new SetupChoiceField(new("repository", "Repository"), repository, string.Empty, value => EditSource("repository", value), true, SetupSideEffect.Network, SetupChoiceCapabilities.Searchable, true),
				new SetupChoiceField(new("source-revision", "Revision") { IsEnabled = repository.Length > 0, HelpText = "A branch or tag is pinned to an immutable revision during resolution." }, revision, string.Empty, value => EditSource("source-revision", value), true, SetupSideEffect.Network, SetupChoiceCapabilities.Searchable, true),
				new SetupChoiceField(new("variant", "Primary artifact / variant") { IsEnabled = repository.Length > 0 && revision.Length > 0, HelpText = "A repository file is only a candidate. Resolve compatibility to identify the complete pack." }, _variant, string.Empty, value => EditSource("variant", value), true, SetupSideEffect.Network, SetupChoiceCapabilities.Searchable, true),
			});
			elsewhere.AddRange(new SetupField[] {
				Observation("compatibility", "Compatibility", Evaluation is null ? "Not evaluated." : Evaluation.State + " (" + Evaluation.SourceState + "). " + string.Join(" ", Evaluation.Issues.Select(issue => issue.Message))),
				Observation("compatibility-evidence", "Compatibility evidence", Evaluation is null ? "Not evaluated." : string.Join(Environment.NewLine, Evaluation.Evidence.Select(evidence => $"{evidence.ArtifactPath}: {evidence.Check} — {evidence.Detail}")))
			});
			string? prefix = _additionalArtifactRolePrefix;
			// Shard rows list the companions whose key starts with the prefix. Adding picks the
			// smallest unused number from 2 upward, so with prefix+2 and prefix+3 present the next
			// row is prefix+4. Once 255 shard keys exist, adding returns an Invalid result.
			// Removing skips ids without the prefix but still clears the resolution.
			if (prefix is not null) elsewhere.Add(new SetupRepeatableGroupField(
				new("additional-artifacts", "Additional shards") { HelpText = "For split files, select every remaining shard explicitly, or select their containing folder." },
				_companions.Where(item => item.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(item => new SetupFieldRow(item.Key, new[] { new SetupTextField(new("companion-" + item.Key, "Shard path or URL"), item.Value, string.Empty, value => EditSource("companion-" + item.Key, value), pathSelection: SetupPathSelectionKind.File) })).ToArray(),
				() => _companions.Keys.Count(key => key.StartsWith(prefix, StringComparison.Ordinal)) < 255
					? EditDraft(() => { var id = prefix + Enumerable.Range(2, 255).First(index => !_companions.ContainsKey(prefix + index.ToString())); _companions.Add(id, string.Empty); ClearResolution(); })
					: new(SetupEditState.Invalid, new[] { new SetupIssue("artifact-limit", "At most 255 additional shards can be selected.") }),
				id => EditDraft(() => { if (id.StartsWith(prefix, StringComparison.Ordinal)) _companions.Remove(id); ClearResolution(); })));
			sections.Add(new("elsewhere", "Use a model from somewhere else", elsewhere.AsReadOnly(), true));
		}
		return new[] { new SetupStep("model", "Model and backend", "Select a supported pack. Browsing and saving never install or load weights.", sections) { ActionIds = CreateActions().Select(action => action.Id).ToArray() } };
	}

	/// <summary>
	/// Builds the install status for the selected pack; a pack missing from the listing, such as a
	/// freshly resolved one, is reported as NotDownloaded. Size is the sum of artifact lengths, and
	/// the install actions carry an unload reason whenever the instance has a model loaded.
	/// </summary>
	private SetupInstallStatus InstallStatus(TensorModelPackDefinition selection) {
		var listed = SelectedListing() ?? new TensorListedModel(selection, SetupInstallState.NotDownloaded, null, null);
		long size = selection.Artifacts.Sum(artifact => artifact.Length);
		bool draftActionable = ValidateDraft().IsValid;
		return new(listed.State, selection.Key.ModelId, Listing.Store, selection.Artifacts.Count, size, selection.License, listed.MissingFile, listed.UnsupportedReason, SetupInstallActions.For(listed.State, size, draftActionable, InstanceObservation?.Model is not null ? "Unload the model first." : null));
	}
	/// <summary>
	/// Searches the listed models first and falls back to the saved entry only when its key matches
	/// the draft model.
	/// </summary>
	private TensorListedModel? SelectedListing() => _model is null ? null : Listing.Models.FirstOrDefault(model => model.Definition.Key == _model) ?? (Listing.Saved is { } saved && saved.Definition.Key == _model ? saved : null);
	private SetupInstallState SelectedState() => SelectedListing()?.State ?? SetupInstallState.NotDownloaded;
	private SetupInstallState ChoiceState(TensorModelPackDefinition model) {
		var state = Listing.Models.FirstOrDefault(listed => listed.Definition.Key == model.Key)?.State;
		// Choice rows report only Installed or FilesMissing. Any other state is shown as NotInstalled.
		return state is SetupInstallState.Installed or SetupInstallState.FilesMissing ? state.Value : SetupInstallState.NotDownloaded;
	}
	/// <summary>
	/// Read-only display row; its edit callback rejects every value with a read-only issue.
	/// </summary>
	private static SetupTextField Observation(string id, string label, string? value) => new(new(id, label) { IsReadOnly = true }, value, string.Empty, _ => new(SetupEditState.Invalid, new[] { new SetupIssue("read-only", "This field is an observation.", id) }));

	/// <summary>
	/// Serves choices for the fields answered locally, and any other field id returns null. The
	/// repository location kind is offered only when the resolver has a source.
	/// </summary>
	protected internal override SetupChoicePage? GetLocalChoices(string fieldId, SetupChoiceQuery query) => fieldId switch {
		"model" => Page(query, Choices().Select(model => new SetupChoice(model.Key.ToString(), model.Key.ModelId, model.Key.Revision) { Install = new SetupChoiceInstall(ChoiceState(model), model.Artifacts.Sum(artifact => artifact.Length)) })),
		"backend" => Page(query, Backends().Select(backend => new SetupChoice(backend.ToString(), BackendName(backend)))),
		"location-kind" => Page(query, new SetupChoice[] { new("file", "Local file"), new("folder", "Local folder"), new("url", "Artifact URL") }.Concat(_hasSource ? new[] { new SetupChoice("repository", "Repository") } : Array.Empty<SetupChoice>())),
		_ => null
	};

	private static string BackendName(TensorBackendKind backend) => backend switch {
		TensorBackendKind.Auto => "Automatic",
		TensorBackendKind.Cpu or TensorBackendKind.GgmlCpu => "CPU",
		TensorBackendKind.GgmlMetal => "Apple GPU",
		TensorBackendKind.GgmlCuda or TensorBackendKind.Cuda => "NVIDIA GPU",
		TensorBackendKind.GgmlVulkan => "Vulkan GPU",
		TensorBackendKind.Mlx => "Apple MLX",
		TensorBackendKind.CoreMl => "Core ML",
		TensorBackendKind.WebGpu => "WebGPU",
		_ => backend.ToString(),
	};

	/// <summary>
	/// Validates in two passes. The first pass needs a non-null value of at most 4096 characters
	/// with no control characters. The second applies field rules: a SHA-256 is empty or exactly 64
	/// hex digits, a local path is empty or fully qualified, and a companion value is empty or a
	/// parseable location.
	/// </summary>
	private SetupEditResult EditSource(string field, string value) {
		if (value is null || value.Length > 4096 || value.Any(char.IsControl))
			return new(SetupEditState.Invalid, new[] { new SetupIssue("source-selection", "Enter a valid source identity.", field) });
		if (field == "location-kind" && value is not ("file" or "folder" or "url" or "repository") ||
			field == "source-sha256" && value.Length != 0 && (value.Length != 64 || !value.All(Uri.IsHexDigit)) || field == "local-path" && value.Length != 0 && !Path.IsPathFullyQualified(value) ||
			field.StartsWith("companion-", StringComparison.Ordinal) && value.Length != 0 && ParseLocation(value) is null)
			return new(SetupEditState.Invalid, new[] { new SetupIssue("source-selection", "Enter a valid location or integrity value.", field) });
		return EditDraft(() => {
			switch (field) {
				// Changing the repository blanks revision and variant, and changing the revision
				// blanks variant, so a dependent choice never outlives its parent.
				case "repository": _repository = value; _sourceRevision = _variant = string.Empty; break;
				case "source-revision": _sourceRevision = value; _variant = string.Empty; break;
				// The folder primary filename field also writes here, so folder mode and
				// repository mode share the variant value.
				case "variant": _variant = value; break;
				case "location-kind": _locationKind = value; break;
				case "local-path": _localPath = value; break;
				case "source-license": _license = value; break;
				case "source-sha256": _sha256 = value; break;
				default:
					if (field.StartsWith("companion-", StringComparison.Ordinal)) {
						// Skips the ten characters of "companion-" to get the role or shard key.
						var id = field[10..];
						// Clearing a fixed role's value removes its entry. A shard key keeps its
						// empty entry, so its row stays in the repeatable group until it is
						// removed explicitly.
						if (value.Length == 0 && (_additionalArtifactRolePrefix is not { } prefix || !id.StartsWith(prefix, StringComparison.Ordinal))) _companions.Remove(id);
						else _companions[id] = value;
					}
					break;
			}
			// Every accepted source edit deselects the model, so Resolve must run again before the
			// draft validates.
			ClearResolution();
		});
	}
	internal void ClearResolution() { _model = null; Resolved = null; Evaluation = null; }
	/// <summary>
	/// Adopts an evaluation. When no definition comes back, the model is cleared and the draft
	/// becomes invalid.
	/// </summary>
	internal void Resolve(TensorModelEvaluation evaluation, TensorModelPackDefinition? definition) { Evaluation = evaluation; Resolved = definition; _model = definition?.Key; }

	/// <summary>
	/// Prefers the listed packs plus any unlisted resolved pack, then the saved pack when its key
	/// matches.
	/// </summary>
	internal TensorModelPackDefinition? SelectedDefinition() => Choices().FirstOrDefault(model => model.Key == _model) is { } known ? known : Listing.Saved is { } saved && saved.Definition.Key == _model ? saved.Definition : null;
	private IEnumerable<TensorModelPackDefinition> Choices() {
		var known = Listing.Models.Select(model => model.Definition);
		// A resolved pack that is absent from the listing is appended, so it can be chosen and
		// validated.
		return Resolved is not null && !Listing.Models.Any(model => model.Definition.Key == Resolved.Key) ? known.Append(Resolved) : known;
	}
	private SetupEditResult SelectModel(string value) {
		if (Choices().FirstOrDefault(model => model.Key.ToString() == value) is { } selected) return EditDraft(() => {
			_model = selected.Key;
			// Picking any pack other than the resolved one resets the whole source draft,
			// including companions and location kind. Picking the resolved pack keeps the source
			// fields that produced it.
			if (selected.Key != Resolved?.Key) { _repository = _sourceRevision = _variant = _localPath = _license = _sha256 = string.Empty; _sourceUrl = null; _length = null; _companions.Clear(); Evaluation = null; Resolved = null; _locationKind = _hasSource ? "repository" : "file"; }
		});
		return new(SetupEditState.Invalid, new[] { new SetupIssue("model-unsupported", "Select a supported pack.", "model") });
	}
	private SetupEditResult SelectBackend(string value) {
		// The value must parse to a backend kind and be among those offered by Backends.
		if (!Enum.TryParse(value, out TensorBackendKind backend) || !Backends().Contains(backend)) return new(SetupEditState.Invalid, new[] { new SetupIssue("backend-unsupported", "Select a supported backend.", "backend") });
		// The backend is part of the selection passed to resolution, so once a location is entered
		// a backend change discards the earlier result.
		return EditDraft(() => { _backend = backend; if (HasLocation) ClearResolution(); });
	}
	/// <summary>
	/// Auto is always offered. The rest come from the selected pack, or from all listed packs when
	/// none is selected, without duplicates.
	/// </summary>
	private IEnumerable<TensorBackendKind> Backends() => new[] { TensorBackendKind.Auto }.Concat(SelectedDefinition()?.SupportedBackends ?? Listing.Models.SelectMany(model => model.Definition.SupportedBackends)).Distinct();

	protected override IReadOnlyList<SetupActionDescriptor> CreateActions() {
		// When an instance exists, a missing observation counts as live; only an observed Stopped
		// state makes it not live. Loading also needs the instance backend to equal the draft
		// backend and no model already loaded.
		bool draftActionable = ValidateDraft().IsValid, instanceLive = _hasInstance && InstanceObservation is not { State: TensorEngineState.Stopped }, sameBackend = _instanceBackend == _backend;
		return new[] {
			new SetupActionDescriptor("backend-check", "Check backend prerequisites", SetupActionPurpose.CheckPrerequisites, SetupSideEffect.LocalVerification, _hasBackendProbe, _hasBackendProbe ? null : "This composition does not provide a native backend probe."),
			new SetupActionDescriptor("resolve", "Inspect model location", SetupActionPurpose.DiscoverModels, SetupSideEffect.Network | SetupSideEffect.LocalVerification, _hasResolver && HasLocation, "Select a location. Inspection reads bounded metadata, never full weights; missing integrity requires explicit Import."),
			new SetupActionDescriptor("import", "Import model artifacts", SetupActionPurpose.Install, SetupSideEffect.Network | SetupSideEffect.Download | SetupSideEffect.LocalVerification, _hasResolver && HasLocation, "Copies complete artifacts, calculates hashes, validates compatibility and installs them into the pack directory. Does not load a model."),
			new SetupActionDescriptor("verify", "Check files", SetupActionPurpose.Verify, SetupSideEffect.LocalVerification, draftActionable),
			new SetupActionDescriptor("load", "Load now", SetupActionPurpose.Load, SetupSideEffect.ModelLoad, draftActionable && instanceLive && sameBackend && InstanceObservation?.Model is null, !instanceLive ? "The host must supply a live instance." : !sameBackend ? "The host must supply an instance configured for this backend." : null),
			new SetupActionDescriptor("unload", "Unload model", SetupActionPurpose.Unload, SetupSideEffect.ModelUnload, instanceLive),
			new SetupActionDescriptor("stop", "Stop instance permanently", SetupActionPurpose.Stop, SetupSideEffect.ModelUnload, instanceLive),
		};
	}
	/// <summary>
	/// A repository location needs a source plus all three of repository, revision and variant. A
	/// url location needs a URI, and file or folder needs a path.
	/// </summary>
	private bool HasLocation => _locationKind switch { "repository" => _hasSource && _repository.Length != 0 && _sourceRevision.Length != 0 && _variant.Length != 0, "url" => _sourceUrl is not null, _ => _localPath.Length != 0 };
	/// <summary>
	/// Fully qualified paths become local files; otherwise only absolute http or https URIs are
	/// accepted, and anything else yields null.
	/// </summary>
	private static TensorModelLocation? ParseLocation(string text) => Path.IsPathFullyQualified(text) ? new TensorModelLocation.LocalFile(text) : Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" ? new TensorModelLocation.RemoteFile(uri) : null;
	internal TensorModelSelection CreateSelection(string sourceId) {
		// Maps the location kind onto a location. The url branch needs a URI to be set when the
		// kind is url.
		TensorModelLocation location = _locationKind switch {
			"repository" => new TensorModelLocation.RepositoryArtifact(sourceId, new TensorCandidateSelection(_repository, _sourceRevision, _variant)),
			"folder" => new TensorModelLocation.LocalFolder(_localPath, _variant),
			"url" => new TensorModelLocation.RemoteFile(_sourceUrl!),
			_ => new TensorModelLocation.LocalFile(_localPath),
		};
		// Empty companion entries, such as unfilled shard rows, are left out. The others were
		// checked by ParseLocation when they were edited.
		IReadOnlyList<TensorArtifactLocation> companions = _companions.Where(item => item.Value.Length != 0).Select(item => new TensorArtifactLocation(item.Key, ParseLocation(item.Value)!)).ToArray();
		// A blank or whitespace license and an empty hash are passed as null rather than as empty
		// text.
		return new(location, _backend, string.IsNullOrWhiteSpace(_license) ? null : _license, _length, _sha256.Length == 0 ? null : _sha256, companions);
	}
	/// <summary>
	/// Monitor locks are reentrant, so taking the gate again on the same thread during the edit
	/// does not block.
	/// </summary>
	private SetupEditResult EditDraft(Action change) { lock (_backendCheckGate) return Edit(change); }
	/// <summary>
	/// Bumping the revision and clearing availability makes any probe reserved before this edit
	/// fail to publish.
	/// </summary>
	protected override void OnDraftEdited() { base.OnDraftEdited(); lock (_backendCheckGate) { _backendCheckRevision++; _backendAvailability = null; } }
	protected override SetupValidation ValidateDraft() {
		var selection = SelectedDefinition();
		// The draft is valid only with a selected pack and a backend that Backends offers for it.
		return selection is null ? new(new[] { new SetupIssue("model-required", "Select a supported model pack.", "model") }) : Backends().Contains(_backend) ? SetupValidation.Valid : new(new[] { new SetupIssue("backend-unsupported", "The pack does not support this backend.", "backend") });
	}
	/// <summary>
	/// A new draft is dirty once it has a model or a non-Auto backend. Any non-empty source field
	/// or non-default location kind also counts, even though CreateChanges carries only the model
	/// and backend.
	/// </summary>
	protected override bool IsDraftDirty => _model != _original?.Model || _backend != (_original?.Backend ?? TensorBackendKind.Auto) || _repository.Length != 0 || _sourceRevision.Length != 0 || _variant.Length != 0 || _localPath.Length != 0 || _sourceUrl is not null || _license.Length != 0 || _sha256.Length != 0 || _length is not null || _companions.Count != 0 || _locationKind != (_hasSource ? "repository" : "file");
	protected internal override TensorSetupChanges CreateChanges() {
		// Expects validation to have passed, so that a model is selected.
		var config = new TensorSetupConfiguration(Definition.Implementation.Id, _model!, _backend);
		// The change flag is true only when editing and the model or backend differs from the
		// saved one; a new configuration always passes false.
		return new TensorSetupChanges(Identity, config, _original is not null && (_original.Model != _model || _original.Backend != _backend), SelectedDefinition());
	}
}
