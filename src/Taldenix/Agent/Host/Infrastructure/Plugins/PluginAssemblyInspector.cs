/*
 * Reads a plugin's entry assembly through System.Reflection.Metadata without loading it. The
 * reading steps check that the file is a managed assembly with no duplicate SDK references,
 * reporting version warnings for those references. The named entry type must exist exactly once
 * and be a public, non-abstract, non-generic class, including every enclosing type, with a public
 * parameterless instance constructor. Any rejection throws InvalidDataException from Invalid. On
 * success, the assembly's identity, the entry type, the SDK entry reference version and a sorted
 * list of all references are returned.
 */
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Metadata facts independently read from a declaring assembly.</summary>
public static class PluginAssemblyInspector
{
  public static PluginAssemblyMetadata Read(Stream source, string entryType, Version contractVersion,
    Action<string>? reportVersionWarning = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(source); ArgumentException.ThrowIfNullOrWhiteSpace(entryType);
    ArgumentNullException.ThrowIfNull(contractVersion); cancellationToken.ThrowIfCancellationRequested();
    // LeaveOpen leaves the caller's stream open, and PrefetchMetadata reads the metadata into
    // memory up front.
    using var peReader = new PEReader(source, PEStreamOptions.LeaveOpen | PEStreamOptions.PrefetchMetadata);
    if (!peReader.HasMetadata) throw Invalid("The entry file has no managed assembly metadata.");
    var reader = peReader.GetMetadataReader();
    if (!reader.IsAssembly) throw Invalid("The entry file is a module, not a managed assembly.");
    var identity = reader.GetAssemblyDefinition();
    var references = ReadReferences(reader, cancellationToken)
      .Select(reference => new PluginAssemblyReference(reference.Name ?? string.Empty, reference.Version ?? new())).ToArray();
    var relevant = references.Where(reference => PluginContractCompatibility.IsSdkAssembly(reference.Name)).ToArray();
    // Names are grouped ignoring case, so two references to the same SDK assembly, even differing
    // only in case or version, are rejected.
    var duplicate = relevant.GroupBy(reference => reference.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(name => name.Count() > 1);
    if (duplicate is not null) throw Invalid($"The entry assembly has ambiguous {duplicate.Key} references.");
    foreach (var reference in relevant)
      foreach (var warning in PluginContractCompatibility.ReferenceWarnings(contractVersion, reference.Version, directEntry: true))
        reportVersionWarning?.Invoke(warning);
    TypeDefinitionHandle match = default;
    foreach (var typeHandle in reader.TypeDefinitions) {
      cancellationToken.ThrowIfCancellationRequested();
      // Names are compared as full names produced by Name, so nested types must be given in
      // Outer+Inner form.
      if (Name(reader, typeHandle) != entryType) continue;
      if (!match.IsNil) throw Invalid($"Entry type is ambiguous: {entryType}.");
      match = typeHandle;
    }
    if (match.IsNil) throw Invalid($"Entry type was not found in the declared assembly: {entryType}.");
    var type = reader.GetTypeDefinition(match);
    // A non-zero ClassSemanticsMask marks an interface, and Abstract also covers static classes.
    // IsValueType excludes types whose base is a reference to System.ValueType or System.Enum.
    if ((type.Attributes & (TypeAttributes.ClassSemanticsMask | TypeAttributes.Abstract)) != 0
      || IsValueType(reader, type.BaseType) || !PublicAndClosed(reader, match))
      throw Invalid($"Entry type must be a public, nonabstract, nongeneric class: {entryType}.");
    var hasConstructor = false;
    foreach (var method in type.GetMethods()) {
      cancellationToken.ThrowIfCancellationRequested();
      var definition = reader.GetMethodDefinition(method);
      if (reader.GetString(definition.Name) != ".ctor"
          || (definition.Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public
          || (definition.Attributes & MethodAttributes.Static) != 0) continue;
      var signature = reader.GetBlobReader(definition.Signature);
      var header = signature.ReadSignatureHeader();
      // A match needs an instance, non-generic method signature with a parameter count of 0, a
      // void return and no bytes left over.
      if (header.Kind != SignatureKind.Method || !header.IsInstance || header.IsGeneric
          || signature.ReadCompressedInteger() != 0 || signature.ReadSignatureTypeCode() != SignatureTypeCode.Void
          || signature.RemainingBytes != 0) continue;
      hasConstructor = true;
      break;
    }
    if (!hasConstructor) throw Invalid($"Entry type requires a public parameterless constructor: {entryType}.");
    cancellationToken.ThrowIfCancellationRequested();
    return new PluginAssemblyMetadata(reader.GetString(identity.Name), identity.Version, entryType,
      relevant.SingleOrDefault(reference => StringComparer.OrdinalIgnoreCase.Equals(reference.Name, PluginContractCompatibility.EntryAssemblyName))?.Version,
      ImmutableCollectionsMarshal.AsImmutableArray(references.OrderBy(reference => reference.Name, StringComparer.Ordinal).ThenBy(reference => reference.Version).ToArray()));
  }

  internal static ImmutableArray<AssemblyName> ReadReferences(MetadataReader reader, CancellationToken cancellationToken)
  {
    var builder = ImmutableArray.CreateBuilder<AssemblyName>();
    foreach (var handle in reader.AssemblyReferences) { cancellationToken.ThrowIfCancellationRequested(); builder.Add(ReadReference(reader, handle)); }
    return builder.ToImmutable();
  }

  internal static AssemblyName ReadReference(MetadataReader reader, AssemblyReferenceHandle handle)
  {
    var reference = reader.GetAssemblyReference(handle);
    var name = new AssemblyName { Name = reader.GetString(reference.Name), Version = reference.Version,
      CultureName = reader.GetString(reference.Culture) };
    var blob = reader.GetBlobBytes(reference.PublicKeyOrToken);
    // The flag tells whether the blob is a full public key or only its token.
    if ((reference.Flags & AssemblyFlags.PublicKey) != 0) name.SetPublicKey(blob); else name.SetPublicKeyToken(blob);
    return name;
  }

  /// <summary>
  /// Walks outward through declaring types to build a full name. For example, Inner nested in Outer
  /// in namespace A.B gives "A.B.Outer+Inner", and with no namespace it gives "Outer+Inner".
  /// </summary>
  internal static string Name(MetadataReader reader, TypeDefinitionHandle handle)
  {
    var parts = new List<string>(); var seen = new HashSet<TypeDefinitionHandle>();
    while (!handle.IsNil) {
      // A handle seen twice means the declaring chain loops, which would otherwise never end.
      if (!seen.Add(handle)) throw Invalid("Cyclic entry type nesting metadata.");
      var type = reader.GetTypeDefinition(handle); parts.Add(reader.GetString(type.Name));
      handle = type.GetDeclaringType();
      if (handle.IsNil) { parts.Reverse(); var ns = reader.GetString(type.Namespace); return (ns.Length == 0 ? string.Empty : ns + ".") + string.Join('+', parts); }
    }
    // Reached only when the starting handle is nil.
    throw Invalid("Missing type metadata.");
  }

  private static bool PublicAndClosed(MetadataReader reader, TypeDefinitionHandle handle)
  {
    while (!handle.IsNil) {
      var type = reader.GetTypeDefinition(handle);
      if (type.GetGenericParameters().Count != 0) return false;
      var declaring = type.GetDeclaringType();
      // Each level must be non-generic; the outermost type must be Public and every nested level
      // NestedPublic.
      if ((type.Attributes & TypeAttributes.VisibilityMask)
          != (declaring.IsNil ? TypeAttributes.Public : TypeAttributes.NestedPublic)) return false;
      handle = declaring;
    }
    return true;
  }

  /// <summary>
  /// Only type references are checked, so a base type defined in the same assembly returns false.
  /// </summary>
  private static bool IsValueType(MetadataReader reader, EntityHandle handle) =>
    handle.Kind == HandleKind.TypeReference
    && reader.GetTypeReference((TypeReferenceHandle)handle) is { Namespace: { } ns, Name: { } name }
    && reader.GetString(ns) == "System" && reader.GetString(name) is "ValueType" or "Enum";

  private static InvalidDataException Invalid(string message) => new(message);
}
