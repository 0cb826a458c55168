/*
 * Turns a host's model selection into a checked candidate. The primary artifact is read from a
 * repository adapter, a local folder, a local file or a plain URL. Each companion role that the
 * family declares or the host adds is then found beside the primary or read from its own location.
 * The collected artifacts are cut down to those bound to a role or to the primary, checked for
 * count and path clashes, and passed to the family's ResolveCandidateAsync. Discovery failures
 * come back as result states and issues instead of exceptions. Subclasses supply Requirements, and
 * its first entry is treated as the primary role and file pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.Tensor.Common
{
    /// <summary>
    /// Base for model families, which supply the declared artifact requirements and the resolution
    /// step that uses them.
    /// </summary>
    public abstract class TensorModelResolver : ITensorModelResolver
    {
        public ITensorModelSource Source { get; }
        protected ITensorArtifactReader Reader { get; }
        public virtual string? AdditionalArtifactRolePrefix => null;
        /// <summary>
        /// Source may stay null, and then any repository location is rejected in ReadLocationAsync.
        /// When no reader is given, the default reader is built over the same source.
        /// </summary>
        protected TensorModelResolver(ITensorModelSource? source = null,ITensorArtifactReader? reader = null){Source=source;Reader=reader??new TensorArtifactReader(source);}
        public abstract IReadOnlyList<TensorArtifactRequirement> Requirements{get;}
        public abstract Task<TensorModelResolution> ResolveCandidateAsync(TensorModelCandidate candidate,TensorBackendKind backend,ITensorArtifactReader reader,CancellationToken cancellationToken=default);
        /// <summary>
        /// Prefixes the companion's bare file name with its role, so a companion read from
        /// elsewhere cannot share a path with a same-named file in the primary's folder. For
        /// example, role "tokenizer" and path "/m/vocab.json" give "tokenizer/vocab.json".
        /// </summary>
        protected virtual string CompanionPath(string role,string path,string primary)=>role+"/"+Path.GetFileName(path);
        /// <summary>
        /// Resolves with the resolver's own Reader and keeps only the evaluation part of the
        /// result.
        /// </summary>
        public async Task<TensorModelEvaluation> EvaluateAsync(TensorModelCandidate candidate,TensorBackendKind backend,CancellationToken cancellationToken=default)=>(await ResolveCandidateAsync(candidate,backend,Reader,cancellationToken).ConfigureAwait(false)).Evaluation;
        // Source-agnostic orchestration, including companions and optional artifacts.
        public async Task<TensorModelResolution> ResolveAsync(TensorModelSelection selection,CancellationToken cancellationToken=default)
        {var found=await DiscoverAsync(selection,cancellationToken).ConfigureAwait(false);return found.State==TensorSourceState.Available&&found.Value!=null?await ResolveCandidateAsync(found.Value,selection.Backend,Reader,cancellationToken).ConfigureAwait(false):new(new(TensorCompatibilityState.Unverified,found.Issues??Array.Empty<TensorSourceIssue>(),Array.Empty<TensorCompatibilityEvidence>(),found.State),null);}
        /// <summary>
        /// The kept set is every path bound to a role plus the primary variant, compared ordinally.
        /// Files in a folder that no role claims are dropped here.
        /// </summary>
        protected virtual IReadOnlyList<TensorSourceArtifact> SelectArtifacts(TensorModelCandidate candidate)
        {var paths=candidate.ArtifactRoles.Values.Append(candidate.Selection.Variant).ToHashSet(StringComparer.Ordinal);return candidate.Artifacts.Where(artifact=>paths.Contains(artifact.Path)).ToArray();}
        /// <summary>
        /// Builds the role-to-path map, with the primary under Requirements[0].Role and every other
        /// found companion under its own role.
        /// </summary>
        public async Task<TensorSourceResult<TensorModelCandidate>> DiscoverAsync(TensorModelSelection selection,CancellationToken cancellationToken=default)
        {
            // Known failures are caught and mapped to states. FileNotFound and DirectoryNotFound
            // are caught before IOException because they derive from it. ArgumentException also
            // covers the null check on selection.
            try
            {
                ArgumentNullException.ThrowIfNull(selection);cancellationToken.ThrowIfCancellationRequested();
                var candidate=await ReadLocationAsync(selection.Location,selection.License,selection.ExpectedLength,selection.ExpectedSha256,cancellationToken).ConfigureAwait(false);
                // The primary name must match exactly one artifact path. Later role lookups and
                // SelectArtifacts match by path alone, so a duplicate would make them ambiguous.
                if(candidate.Artifacts.Count(item=>item.Path==candidate.Selection.Variant)!=1)throw new TensorSourceException(TensorSourceState.Unverified,"primary-ambiguous","The selected primary artifact is missing or ambiguous.");
                var artifacts=candidate.Artifacts.ToList();var roles=new Dictionary<string,string>(StringComparer.Ordinal){[Requirements[0].Role]=candidate.Selection.Variant};var overrides=selection.Companions?.ToArray()??Array.Empty<TensorArtifactLocation>();
                // Host overrides must have unique roles and may not replace the primary. Each must
                // be a declared non-primary role or, when the family sets a prefix, the prefix
                // followed by an ordinal from 2 to 256. With prefix "extra-", "extra-2" passes,
                // but "extra-1", "extra-257" and "extra-x" fail.
                if(overrides.Select(item=>item.Role).Distinct(StringComparer.Ordinal).Count()!=overrides.Length||overrides.Any(item=>item.Role==Requirements[0].Role||(Requirements.Skip(1).All(requirement=>requirement.Role!=item.Role)&&(AdditionalArtifactRolePrefix is not {} prefix||!item.Role.StartsWith(prefix,StringComparison.Ordinal)||!int.TryParse(item.Role[prefix.Length..],out int ordinal)||ordinal<2||ordinal>256))))throw new ArgumentException("Companion roles must be unique and declared by the family.");
                // Discover artifacts declared by the family or named by the host, including optional files.
                foreach(var requirement in Requirements.Skip(1).Concat(overrides.Where(item=>!Requirements.Any(requirement=>requirement.Role==item.Role)).Select(item=>new TensorArtifactRequirement(item.Role,string.Empty,null,false))))
                {
                    // For undeclared overrides, supplied is always found, so the empty FileName
                    // given to them in the loop header is never searched.
                    var supplied=overrides.SingleOrDefault(item=>item.Role==requirement.Role);TensorSourceArtifact? discovered=null;
                    if(supplied==null)
                    {
                        var matches=artifacts.Where(item=>item.Path==requirement.FileName).ToArray();
                        // With no override, an exact path match among the already-read artifacts
                        // wins. If none matches, the requirement's default location is used, and
                        // that may also be null.
                        if(matches.Length>1)throw new ArgumentException("Ambiguous companion.");discovered=matches.SingleOrDefault();if(discovered is null)supplied=requirement.Default;
                    }
                    if(supplied is not null)
                    {
                        // The companion's license falls back from its own value to the selection's
                        // license, then to the default location's license.
                        var sibling=await ReadLocationAsync(supplied.Location,supplied.License??selection.License??requirement.Default?.License,supplied.ExpectedLength,supplied.ExpectedSha256,cancellationToken).ConfigureAwait(false);
                        // Only the sibling's primary artifact is kept, and it is renamed through
                        // CompanionPath before it joins the artifact list.
                        discovered=sibling.Artifacts.Single(item=>item.Path==sibling.Selection.Variant) with{Path=CompanionPath(requirement.Role,sibling.Artifacts.Single(item=>item.Path==sibling.Selection.Variant).Path,candidate.Selection.Variant)};artifacts.Add(discovered);
                    }
                    // A companion that is optional and not found is skipped without a role entry.
                    // A required one that is missing stops discovery as Unverified.
                    if(discovered is not null||!requirement.IsOptional){if(discovered is null)throw new TensorSourceException(TensorSourceState.Unverified,"companion-missing","Select a location for the required '"+requirement.Role+"' artifact.");roles.Add(requirement.Role,discovered.Path);}
                }
                candidate=candidate with{Artifacts=artifacts,ArtifactRoles=roles};
                // The role paths are checked again after the renaming, because a companion path
                // could repeat another role's path. More than 256 selected artifacts is also
                // refused.
                var selected=SelectArtifacts(candidate).ToArray();if(selected.Length>256||selected.Select(item=>item.Path).Distinct(StringComparer.Ordinal).Count()!=selected.Length)throw new TensorSourceException(TensorSourceState.Unverified,"artifacts-ambiguous","The selected artifact set is too large or contains ambiguous paths.");
                return new(TensorSourceState.Available,candidate with{Artifacts=selected},null);
            }
            catch(TensorSourceException failed){return new(failed.State,null,[new(failed.Code,failed.Message)]);}catch(UnauthorizedAccessException){return new(TensorSourceState.AccessDenied,null,[new("source-access","The host does not have access to the selected location.")]);}catch(DirectoryNotFoundException){return new(TensorSourceState.NotFound,null,[new("source-missing","The selected folder does not exist.")]);}catch(FileNotFoundException){return new(TensorSourceState.NotFound,null,[new("source-missing","The selected file does not exist.")]);}catch(ArgumentException invalid){return new(TensorSourceState.InvalidRequest,null,[new("source-input","Check the location, primary artifact, companion roles, and expected integrity values. "+invalid.Message)]);}catch(IOException failure){return new(TensorSourceState.Unverified,null,[new("source-read","The selected location could not be inspected: "+failure.Message)]);}
        }
        /// <summary>
        /// Returns a candidate whose primary artifact carries the expected length and hash when the
        /// caller gives them.
        /// </summary>
        private async Task<TensorModelCandidate> ReadLocationAsync(TensorModelLocation location,string? license,long? expectedLength,string? expectedHash,CancellationToken token)
        {
            // A null length passes the first test, because a lifted comparison with null is false.
            // A hash must be exactly 64 hex digits, in either case.
            if(expectedLength<0||expectedHash!=null&&(expectedHash.Length!=64||!expectedHash.All(Uri.IsHexDigit)))throw new ArgumentException("Invalid expected integrity.");
            if(location is TensorModelLocation.RepositoryArtifact remote)
            {
                if(Source==null||Source.Id!=remote.SourceId)throw new TensorSourceException(TensorSourceState.InvalidRequest,"source-adapter","The host has not supplied this repository adapter.");
                // Only the first issue's code and message are passed on, with a generic code when
                // the adapter reports none.
                var found=await Source.GetCandidateAsync(remote.Selection,token).ConfigureAwait(false);if(found.State!=TensorSourceState.Available||found.Value==null)throw new TensorSourceException(found.State,found.Issues is {Count:>0} issues?issues[0].Code:"source-unavailable",found.Issues is {Count:>0}?found.Issues[0].Message:"The repository could not provide a candidate.");
                // Expected values are compared against repository metadata only when both sides
                // are known, and hashes are compared case-insensitively. The expected values then
                // override the metadata. Every artifact's provenance license falls back to the
                // given license.
                return found.Value with{License=found.Value.License??license,Artifacts=found.Value.Artifacts.Select(artifact=>{if(artifact.Path==found.Value.Selection.Variant){if(expectedLength is not null&&artifact.Length is not null&&expectedLength!=artifact.Length||expectedHash is not null&&artifact.Sha256 is not null&&!string.Equals(expectedHash,artifact.Sha256,StringComparison.OrdinalIgnoreCase))throw new TensorSourceException(TensorSourceState.Unverified,"source-changed","Repository metadata disagrees with the expected artifact integrity.");artifact=artifact with{Length=expectedLength??artifact.Length,Sha256=expectedHash??artifact.Sha256};}return artifact with{Provenance=artifact.Provenance with{License=artifact.Provenance.License??license}};}).ToArray()};
            }
            var artifacts=new List<TensorSourceArtifact>();string? primary;
            if(location is TensorModelLocation.LocalFolder folder)
            {
                // Up to 257 top-level files are taken, so a folder over the 256 limit is detected
                // without enumerating all of it.
                string path=ValidateLocalPath(folder.Path);RejectLink(path);var candidates=Directory.EnumerateFiles(path,"*",SearchOption.TopDirectoryOnly).Take(257).ToArray();
                if(candidates.Length>256)throw new TensorSourceException(TensorSourceState.Unverified,"folder-bound","Select a model folder containing at most 256 files.");
                primary=folder.PrimaryArtifact;if(string.IsNullOrWhiteSpace(primary))
                {
                    // A family declares its primary file name (possibly a pattern).
                    var matches=candidates.Where(file=>System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(Requirements[0].FileName.AsSpan(),Path.GetFileName(file).AsSpan(),true)).ToArray();
                    // The pattern match ignores case. Zero matches and several matches are both
                    // refused, and an explicit PrimaryArtifact then has to be named.
                    if(matches.Length!=1)throw new TensorSourceException(TensorSourceState.Unverified,"primary-ambiguous","Specify the primary artifact filename; the folder does not contain exactly one matching model.");
                    primary=Path.GetFileName(matches[0]);
                }
                // Only top-level files are read, so a primary name containing a separator could
                // never match.
                TensorModelDefinitionValidator.ValidateRelativePath(primary);if(primary.Contains('/'))throw new ArgumentException("Select the containing folder directly.");
                foreach(var file in candidates){RejectLink(file);artifacts.Add(LocalArtifact(file,license));}
                // A named primary that is absent surfaces as NotFound through the catch in
                // DiscoverAsync.
                if(!artifacts.Any(item=>item.Path==primary))throw new FileNotFoundException();
            }
            else if(location is TensorModelLocation.LocalFile local)
            {
                // A single-file location yields one artifact, which is also the primary.
                string file=ValidateLocalPath(local.Path);RejectLink(file);var artifact=LocalArtifact(file,license);artifacts.Add(artifact);primary=artifact.Path;
            }
            else if(location is TensorModelLocation.RemoteFile remoteFile)
            {
                TensorSourceHttp.ValidateUri(remoteFile.Url);if(remoteFile.Url.Query.Length!=0)throw new ArgumentException("Use a durable URL without query credentials.");
                // The artifact name is the unescaped last URL segment. An escaped slash would
                // decode into a separator and is refused.
                primary=Uri.UnescapeDataString(remoteFile.Url.Segments.Last());TensorModelDefinitionValidator.ValidateRelativePath(primary);if(primary.Contains('/'))throw new ArgumentException("Invalid artifact name.");
                var remoteArtifact=new TensorSourceArtifact(primary,expectedLength,expectedHash,new(TensorSourceHttp.Origin(remoteFile.Url),null,null,primary,license),remoteFile.Url);
                // With no expected length, a header-range metadata read supplies the total length.
                // An Available or Unverified result without a value leaves the length unknown
                // instead of failing.
                if(expectedLength==null){var metadata=await Reader.ReadMetadataAsync(remoteArtifact,new(0,1,TensorMetadataReadKind.HeaderRange),token).ConfigureAwait(false);if(metadata.Value!=null)remoteArtifact=remoteArtifact with{Length=metadata.Value.TotalLength};else if(metadata.State is not TensorSourceState.Available and not TensorSourceState.Unverified)throw new TensorSourceException(metadata.State,metadata.Issues is {Count:>0} issues?issues[0].Code:"source-unavailable",metadata.Issues is {Count:>0}?metadata.Issues[0].Message:"The URL is unavailable.");}
                artifacts.Add(remoteArtifact);
            }else throw new ArgumentException("Unknown location type.");
            // Primary is always among the artifacts at this point, because the folder branch
            // checks it and the other branches take it from the artifact itself. A size mismatch
            // is raised only when both sizes are known.
            var index=artifacts.FindIndex(item=>item.Path==primary);var selected=artifacts[index];if(expectedLength is long length&&selected.Length is long actual&&actual!=length)throw new TensorSourceException(TensorSourceState.Unverified,"source-changed","The selected artifact does not match the expected size.");artifacts[index]=selected with{Sha256=expectedHash,Length=expectedLength??selected.Length};
            // The candidate is tagged "url" or "local" and carries the primary name in its
            // selection.
            return new(location is TensorModelLocation.RemoteFile?"url":"local",new(null,null,primary),new(null,null,null),license,null,null,artifacts);
        }
        /// <summary>
        /// Control characters and relative paths are refused. GetFullPath then collapses "." and
        /// ".." segments, so later checks see the normalized path.
        /// </summary>
        private static string ValidateLocalPath(string path){if(string.IsNullOrWhiteSpace(path)||!Path.IsPathFullyQualified(path)||path.Any(char.IsControl))throw new ArgumentException("An absolute local path is required.");return Path.GetFullPath(path);}
        /// <summary>
        /// GetAttributes throws for a missing path, and the catch in DiscoverAsync maps that to
        /// NotFound.
        /// </summary>
        private static void RejectLink(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new TensorSourceException(TensorSourceState.InvalidRequest,"source-link","Select the real file or directory rather than a symbolic link.");}
        private static TensorSourceArtifact LocalArtifact(string path,string? license){var info=new FileInfo(path);var location=new Uri(new Uri(info.FullName).AbsoluteUri,UriKind.Absolute);return new(info.Name,info.Length,null,new(new Uri("file:///"),null,null,info.Name,license),location);}
    }
}
