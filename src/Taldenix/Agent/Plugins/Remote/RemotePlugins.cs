/*
 * Routes plugin and profile requests from a paired client to the host administration service and
 * sends each result back over the link, tagged with the request's id. HandleAsync picks the work
 * by message type and hands Plugins page actions to ActAsync. Results are turned into wire records
 * by the static mapping helpers. Wire input goes back through Entry, Selection and Key, and bad or
 * missing values throw ArgumentException before the host is called. Imports first turn an upload
 * id into a file path through the file handler.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Serves the plugin catalogue, actions, import, profile CRUD and apply to a paired client.</summary>
internal sealed class RemotePlugins
{
	/// <summary>The request types this handler serves.</summary>
	private static readonly HashSet<string> Types = new HashSet<string>(System.StringComparer.Ordinal)
	{
		"plugins.read",
		"plugins.act",
		"plugins.import",
		"profiles.list",
		"profiles.create",
		"profiles.update",
		"profiles.delete",
		"profiles.apply"
	};

	/// <summary>
	/// Set once in the constructor: administration does the work, files turns upload ids into
	/// paths, and link carries every reply.
	/// </summary>
	private readonly IHostAdministration administration;
	private readonly RemoteFiles files;
	private readonly RemoteLink link;

	/// <summary>Initializes a remote plugin handler.</summary>
	public RemotePlugins(IHostAdministration administration, RemoteFiles files, RemoteLink link)
	{
		this.administration = administration;
		this.files = files;
		this.link = link;
	}

	/// <summary>Whether a request type belongs here.</summary>
	public static bool Handles(string type)
	{
		// The set uses an ordinal comparer, so matching is case-sensitive: "Plugins.Read" is not
		// handled.
		return Types.Contains(type);
	}

	/// <summary>Handles one request: a catalogue read, an action, an import, profile CRUD or an apply, replied to in place.</summary>
	public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
	{
		// Each case sends exactly one reply after its host call succeeds. Anything thrown,
		// including an unknown type, leaves this method without a reply.
		switch (message.Type)
		{
			case "plugins.read":
			{
				var catalog = await administration.ReadPluginCatalogAsync(cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "plugins", Catalog(catalog), cancellationToken).ConfigureAwait(false);
				break;
			}
			case "plugins.act":
			{
				await ActAsync(from, message, cancellationToken).ConfigureAwait(false);
				break;
			}
			case "plugins.import":
			{
				var upload = message.Read<RemoteImport>();
				// The import runs inside the callback, so the path is used only within
				// UseUploadAsync's handling of that upload.
				var imported = await files.UseUploadAsync(from, upload.UploadId, path =>
					administration.ImportPluginAsync(path, cancellationToken), cancellationToken).ConfigureAwait(false);
				// A missing candidate in the result maps to null through Candidate rather than
				// failing.
				await ReplyAsync(from, message, "plugins.imported", new RemotePluginImported(Candidate(imported.Candidate), imported.InstalledSource,
					imported.Problem), cancellationToken).ConfigureAwait(false);
				break;
			}
			case "profiles.list":
			{
				var profiles = await administration.ListPluginProfilesAsync(cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "profiles",
					new RemoteProfiles([.. profiles.Select(Profile)]), cancellationToken).ConfigureAwait(false);
				break;
			}
			case "profiles.create":
			{
				var create = message.Read<RemoteProfileCreate>();
				// Whitespace-only names are rejected, and the name is trimmed before creation, so
				// " Work " is stored as "Work".
				if (string.IsNullOrWhiteSpace(create.Name))
					throw new System.ArgumentException("A profile needs a name.");
				var created = await administration.CreatePluginProfileAsync(create.Name.Trim(),
					[.. (create.Entries ?? System.Array.Empty<RemoteProfileEntry>()).Select(Entry)], cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "profile", Profile(created), cancellationToken).ConfigureAwait(false);
				break;
			}
			case "profiles.update":
			{
				var update = message.Read<RemoteProfileUpdate>();
				// Missing upsert and removal lists become empty lists, and the expected revision
				// is passed along with the id.
				var updated = await administration.UpdatePluginProfileAsync(new PluginProfileUpdate(update.Id, update.ExpectedRevision, update.Name,
					[.. (update.Upserts ?? System.Array.Empty<RemoteProfileEntry>()).Select(Entry)],
					[.. (update.Removals ?? System.Array.Empty<RemoteProfileEntryKey>())
						.Select(removal => new PluginProfileEntryKey(removal.Kind, removal.Id))]), cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "profile", Profile(updated), cancellationToken).ConfigureAwait(false);
				break;
			}
			case "profiles.delete":
			{
				var remove = message.Read<RemoteProfileRef>();
				// "ok" is sent only after the delete returns; a thrown delete sends nothing.
				await administration.DeletePluginProfileAsync(remove.ProfileId, remove.ExpectedRevision, cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
				break;
			}
			case "profiles.apply":
			{
				var apply = message.Read<RemoteProfileRef>();
				var result = await administration.ApplyPluginProfileAsync(apply.ProfileId, apply.ExpectedRevision, cancellationToken).ConfigureAwait(false);
				// Each outcome echoes its requested entry converted back to wire form. The
				// cancelled, rolled-back and skipped-role fields are forwarded as the host reports
				// them.
				await ReplyAsync(from, message, "profiles.applied", new RemoteProfileApplied(result.ProfileId, result.ProfileRevision,
					[.. result.Entries.Select(entry => new RemoteProfileOutcome(Entry(entry.Requested), entry.Outcome,
						entry.Diagnostic))], result.Cancelled, result.RolledBack, result.SkippedRoles), cancellationToken).ConfigureAwait(false);
				break;
			}
			default:
				throw new System.ArgumentException("The request type " + message.Type + " is not a plugins request.");
		}
	}

	/// <summary>Runs one action over the catalogue.</summary>
	private async Task ActAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
	{
		// Each case checks its own fields with Required, so a missing field throws and names the
		// field before any host call.
		var act = message.Read<RemotePluginAct>();
		switch (act.Action)
		{
			case "select":
				await administration.SelectPluginVersionAsync(Required(act.PluginId, "pluginId"),
					Selection(Required(act.Selection, "selection")), cancellationToken).ConfigureAwait(false);
				break;
			case "fallback":
				await administration.SetFallbackCandidateAsync(Key(Required(act.Candidate, "candidate")), Required(act.Fallback, "fallback"), cancellationToken).ConfigureAwait(false);
				break;
			case "retry":
				await administration.RetryPluginAsync(Key(Required(act.Candidate, "candidate")), cancellationToken).ConfigureAwait(false);
				break;
			case "remove":
			{
				var removal = Required(act.Removal, "removal");
				// The replacement candidate is optional: null stays null instead of reaching Key,
				// which would dereference it.
				await administration.RemovePluginSourceAsync(new PluginRemoval(Key(removal.Candidate), removal.Replacement,
					removal.ReplacementCandidate == null ? null : Key(removal.ReplacementCandidate), removal.DeleteData), cancellationToken).ConfigureAwait(false);
				break;
			}
			case "forget":
				await administration.ForgetMissingPluginAsync(Key(Required(act.Candidate, "candidate")), cancellationToken).ConfigureAwait(false);
				break;
			case "clearlog":
				await administration.ClearPluginLoadLogAsync(cancellationToken).ConfigureAwait(false);
				break;
			case "switch":
			{
				// A null candidate is passed as null rather than converted.
				var status = await administration.SwitchCoreRoleAsync(Required(act.RoleId, "roleId"), act.Candidate == null ? null : Key(act.Candidate),
					cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "plugins.switch", new RemotePluginSwitched(status), cancellationToken).ConfigureAwait(false);
				// Returns early so the shared "ok" below is not sent as a second reply after the
				// switch status.
				return;
			}
			default:
				throw new System.ArgumentException(act.Action + " is not a Plugins page action.");
		}
		// A single "ok" reply covers every action except "switch".
		await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Wraps a catalogue into its wire form.</summary>
	internal static RemotePluginCatalog Catalog(PluginCatalogView catalog)
	{
		// A family's selection may be null and is mapped only when present. Candidate keys go
		// through Candidate, which keeps null, and a role without a last switch keeps null.
		return new RemotePluginCatalog(catalog.Revision,
			[.. catalog.Families.Select(family => new RemotePluginFamily(family.PluginId, family.Name,
				family.Kind, family.RequestedEnabled, family.Running, family.DisabledReason, family.DisabledDetail, family.Selection == null ? null : Selection(family.Selection),
				Candidate(family.SelectedCandidate), Candidate(family.RunningCandidate), Candidate(family.BundledDefault), family.RequestInProgress,
				[.. family.Candidates.Select(candidate => new RemotePluginCandidate(Candidate(candidate.Candidate),
					candidate.DisplayName, candidate.Installed, candidate.Enabled, candidate.Fallback, candidate.ContractWarning, candidate.LastAttempt, candidate.Problems,
					candidate.DataRemovalPrompt, candidate.Description))]))],
			[.. catalog.Roles.Select(role => new RemoteCoreRole(role.RoleId, role.Required, role.Choice,
				Candidate(role.Selected), Candidate(role.BundledDefault), Candidate(role.Running), role.RunningReason,
				[.. role.Candidates.Select(candidate => new RemoteCoreRoleCandidate(Candidate(candidate.Candidate),
					candidate.DisplayName, candidate.IsBundledDefault, candidate.IsUserInstalled, candidate.FailedLastStart, candidate.Fallback, candidate.OtherRoles,
					candidate.Description))],
				role.LastSwitch == null ? null : new RemoteCoreRoleSwitch(role.LastSwitch.OperationId, Candidate(role.LastSwitch.Requested), role.LastSwitch.Phase,
					role.LastSwitch.Diagnostic)))],
			catalog.RecoveryProblem);
	}

	/// <summary>Wraps a profile into its wire form.</summary>
	private static RemoteProfile Profile(PluginProfileView profile)
	{
		return new RemoteProfile(profile.Id, profile.Name, profile.Revision,
			[.. profile.Entries.Select(Entry)],
			[.. profile.Roles.Select(role => new RemoteProfileRole(role.RoleId, role.PluginId, Selection(role.Provider)))],
			profile.Shipped);
	}

	/// <summary>A span entry onto the wire.</summary>
	private static RemoteProfileEntry Entry(PluginProfileEntry entry)
	{
		// Here Selection is the wire-bound overload, so this direction never rejects a mode.
		return new RemoteProfileEntry(entry.Kind, entry.Id, entry.RequestedEnabled, Selection(entry.Selection));
	}

	/// <summary>A wire profile entry onto the span's form.</summary>
	private static PluginProfileEntry Entry(RemoteProfileEntry entry)
	{
		// This direction goes through the checking Selection overload, so an unknown mode or a
		// missing explicit version throws here.
		return new PluginProfileEntry(entry.Kind, entry.Id, entry.RequestedEnabled, Selection(entry.Selection));
	}

	/// <summary>A selection onto the wire.</summary>
	private static RemoteCandidateSelection Selection(CandidateSelection selection)
	{
		// The mode is sent as the enum member's name, which is the string the reverse overload
		// matches.
		return new RemoteCandidateSelection(selection.Mode.ToString(), selection.Version, selection.SourceLocation);
	}

	/// <summary>A wire selection onto the span's form, refusing what no action could mean.</summary>
	private static CandidateSelection Selection(RemoteCandidateSelection selection)
	{
		// String switching is ordinal and case-sensitive, so "explicit" throws. BundledDefault
		// drops any version or location that was sent, and Explicit needs both.
		return selection.Mode switch
		{
			"BundledDefault" => new CandidateSelection(CandidateSelectionMode.BundledDefault, null, null),
			"Explicit" => new CandidateSelection(CandidateSelectionMode.Explicit, Required(selection.Version, "version"), Required(selection.SourceLocation, "sourceLocation")),
			_ => throw new System.ArgumentException(selection.Mode + " is not a selection mode: use BundledDefault or Explicit.")
		};
	}

	/// <summary>
	/// Null-tolerant: optional keys such as a family's running candidate become null on the wire.
	/// </summary>
	private static RemoteCandidate Candidate(CandidateKey candidate)
	{
		return candidate == null ? null : new RemoteCandidate(candidate.PluginId, candidate.Version, candidate.SourceLocation);
	}

	/// <summary>
	/// Not null-tolerant. Callers guard it with Required or an explicit null check.
	/// </summary>
	private static CandidateKey Key(RemoteCandidate candidate)
	{
		return new CandidateKey(candidate.PluginId, candidate.Version, candidate.SourceLocation);
	}

	/// <summary>
	/// Only null is rejected; an empty string passes. The class constraint keeps nullable value
	/// types out, hence the overload below.
	/// </summary>
	private static T Required<T>(T value, string name) where T : class
	{
		return value ?? throw new System.ArgumentException("The action needs " + name + ".");
	}

	/// <summary>
	/// Only null is rejected, so a fallback of false is a valid answer.
	/// </summary>
	private static bool Required(bool? value, string name)
	{
		return value ?? throw new System.ArgumentException("The action needs " + name + ".");
	}

	private Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken)
	{
		// Passing the request's id lets the client match the reply, whose type such as "ok" or
		// "profile" differs from the request type.
		return link.SendAsync(to, type, body, request.Id, cancellationToken);
	}
}
