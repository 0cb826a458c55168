/*
 * Grades a structured-output JSON Schema by how far the provider can enforce it, then adjusts the
 * reported JSON-schema and JSON-object support before handing enforcement to
 * StructuredOutput.ResolveEnforcement. SchemaIndex.Build first walks the whole document. It gives
 * each subschema a draft, a base URI and its applied children, registers $id resources and
 * anchors, and rejects malformed keyword values. Analyze then walks only from the root through
 * applied children and resolved $ref targets, merging one verdict per keyword from
 * ClassifyKeyword. Verdicts are ordered, so the most severe one found wins. Build must run before
 * Analyze reads Locations or calls Resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Json.Pointer;
using Json.Schema;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class XaiSchemaLimits
{
    /// <summary>
    /// Returns null for a null request. An InvalidSchema verdict throws ArgumentException here, so
    /// no capabilities are rewritten for a malformed schema.
    /// </summary>
    internal static LlmStructuredOutputEnforcement? ResolveEnforcement(
        LlmStructuredOutputRequest output,
        LlmProviderCapabilities capabilities)
    {
        if (output is null) return null;
        var disposition = Analyze(output.Schema);
        RefuseInvalid(disposition);
        var schema = output;
        // OutsideGuarantee reports both JSON-schema and JSON-object support as Supported before
        // enforcement is resolved. ProviderRejected reports JSON-schema support as Unsupported, so
        // enforcement falls back. Only a Guaranteed schema keeps the capabilities passed in.
        var providerCapabilities = disposition switch
        {
            SchemaDisposition.Guaranteed => capabilities,
            SchemaDisposition.ProviderRejected => capabilities with
            {
                SupportsJsonSchema = InferenceSupport.Unsupported,
                SupportsJsonObject = InferenceSupport.Supported
            },
            _ => capabilities with
            {
                SupportsJsonSchema = InferenceSupport.Supported,
                SupportsJsonObject = InferenceSupport.Supported
            }
        };
        return StructuredOutput.ResolveEnforcement(schema, providerCapabilities);
    }

    private static void RefuseInvalid(SchemaDisposition disposition)
    {
        if (disposition is SchemaDisposition.InvalidSchema)
            throw new ArgumentException("The Grok schema contains an invalid JSON Schema keyword value.");
    }

    /// <summary>
    /// Relies on the declaration order of SchemaDisposition: Merge(OutsideGuarantee,
    /// ProviderRejected) gives ProviderRejected, and InvalidSchema beats everything.
    /// </summary>
    private static SchemaDisposition Merge(SchemaDisposition left, SchemaDisposition right) =>
        left > right ? left : right;

    /// <summary>
    /// Uses an explicit stack instead of recursion. Each object schema is pushed once as an entry
    /// marker and once as an exit marker, so a schema counts as active while any of its descendants
    /// or reference targets are still being walked.
    /// </summary>
    private static SchemaDisposition Analyze(JsonElement root)
    {
        var index = new SchemaIndex();
        // A failed Build has already recorded InvalidSchema as its disposition, so that becomes
        // the result without walking.
        if (!index.Build(root)) return index.Disposition;
        // Starts from what Build found, such as duplicate anchors or conflicting $id resources,
        // which are OutsideGuarantee.
        var result = index.Disposition;
        var pending = new Stack<(JsonElement Schema, bool Exit, bool AllowBoolean)>();
        // Schemas on the current path; seeing one again means a reference cycle.
        var active = new HashSet<JsonElement>();
        // Fully walked schemas, so a schema reached by several $ref paths is classified only once.
        var complete = new HashSet<JsonElement>();
        pending.Push((root, false, false));
        while (pending.TryPop(out var entry))
        {
            var schema = entry.Schema;
            if (entry.Exit)
            {
                active.Remove(schema);
                complete.Add(schema);
                continue;
            }
            // Exit markers are handled first, so a schema finished through one path is skipped on
            // later paths instead of being flagged as a cycle.
            if (complete.Contains(schema)) continue;
            var location = index.Locations[schema];
            // Boolean schemas are accepted only where Build marked the position as allowing them,
            // which is the additionalProperties value. For example, a true under properties is
            // OutsideGuarantee here and ProviderRejected by ClassifyKeyword.
            if (schema.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                if (!entry.AllowBoolean)
                    result = Merge(result, SchemaDisposition.OutsideGuarantee);
                continue;
            }
            // A schema that is still active has been reached again through its own descendants,
            // which is recursion.
            if (!active.Add(schema))
            {
                result = Merge(result, SchemaDisposition.OutsideGuarantee);
                continue;
            }
            // A subschema with an unrecognised $schema is never descended into. It is dropped from
            // active without being marked complete.
            if (location.Draft == SchemaDraft.Unknown)
            {
                result = Merge(result, SchemaDisposition.OutsideGuarantee);
                active.Remove(schema);
                continue;
            }
            // The exit marker is pushed before the children, so it pops only after every child
            // pushed below has been handled.
            pending.Push((schema, true, false));
            if (schema.TryGetProperty("$ref", out var reference))
            {
                if (!index.Resolve(location, reference, out var target))
                    result = Merge(result, SchemaDisposition.OutsideGuarantee);
                else pending.Push((target, false, false));
                // Under draft-07 a $ref hides its siblings, so neither the keywords nor the
                // children of this schema are examined. Its exit marker is already on the stack.
                if (location.Draft == SchemaDraft.Draft7) continue;
            }
            foreach (var property in schema.EnumerateObject())
                result = Merge(result,
                    ClassifyKeyword(property, location.Draft));
            // Only applied children are walked. $defs and definitions entries are reached only
            // through $ref.
            foreach (var child in location.AppliedChildren)
                pending.Push((child, false, index.Locations[child].AllowsBoolean));
        }
        return result;
    }

    /// <summary>
    /// Gives one verdict per keyword. Build also calls it, to reject malformed values before
    /// Analyze runs. Build checks that array- and object-valued keywords have the right kind before
    /// calling it, which keeps GetArrayLength and EnumerateObject below from throwing.
    /// </summary>
    private static SchemaDisposition ClassifyKeyword(
        JsonProperty property,
        SchemaDraft draft)
    {
        static SchemaDisposition Shape(bool valid) =>
            valid ? SchemaDisposition.Guaranteed : SchemaDisposition.InvalidSchema;
        // Checked first, so a keyword from another draft, such as prefixItems under draft-07, is
        // never parsed here.
        if (InactiveKeyword(property.Name, draft))
            return SchemaDisposition.OutsideGuarantee;
        var value = property.Value;
        switch (property.Name)
        {
            case "type":
                if (value.ValueKind is JsonValueKind.String)
                    return Shape(TypeMask(value) is not 0);
                // Requires a non-empty array of distinct known type names. For example,
                // ["string","null"] is Guaranteed, while [] and ["string","string"] are
                // InvalidSchema.
                return Shape(UniqueStrings(value,
                    candidate => TypeMask(candidate) is not 0) && value.GetArrayLength() > 0);
            case "enum":
                if (value.ValueKind is not JsonValueKind.Array)
                    return SchemaDisposition.InvalidSchema;
                // x.ai rejects empty enums outright
                return value.GetArrayLength() > 0 ? SchemaDisposition.Guaranteed : SchemaDisposition.ProviderRejected;
            case "required":
                return Shape(UniqueStrings(value));
            case "format":
                return value.ValueKind is not JsonValueKind.String ? SchemaDisposition.InvalidSchema
                    : value.GetString() is "date" or "time" or "uuid" or "ipv4" or "ipv6"
                        or "date-time" or "email" or "uri" ? SchemaDisposition.Guaranteed : SchemaDisposition.OutsideGuarantee;
            case "pattern":
                return ClassifyPattern(value);
            // Must be a number greater than zero. Any such value is still outside what the
            // provider guarantees.
            case "multipleOf":
                return value.ValueKind is not JsonValueKind.Number
                    || JsonMath.NumberCompare(value, JsonElement.Parse("0")) <= 0
                    ? SchemaDisposition.InvalidSchema : SchemaDisposition.OutsideGuarantee;
            case "uniqueItems":
                return (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    ? SchemaDisposition.OutsideGuarantee : SchemaDisposition.InvalidSchema;
            case "dependentRequired":
                return value.ValueKind is not JsonValueKind.Object
                    || !value.EnumerateObject().All(dependency =>
                        UniqueStrings(dependency.Value)) ? SchemaDisposition.InvalidSchema : SchemaDisposition.OutsideGuarantee;
            case "$vocabulary":
                return value.ValueKind is not JsonValueKind.Object
                    || !value.EnumerateObject().All(vocabulary =>
                        Uri.TryCreate(vocabulary.Name, UriKind.Absolute, out _)
                        && vocabulary.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    ? SchemaDisposition.InvalidSchema : SchemaDisposition.OutsideGuarantee;
            case "minimum": case "maximum": case "exclusiveMinimum": case "exclusiveMaximum":
                return Shape(value.ValueKind is JsonValueKind.Number);
            // The second argument is the largest value still guaranteed. For example, maxLength
            // 5000 is OutsideGuarantee, maxItems 256 is Guaranteed and minProperties 1.5 is
            // InvalidSchema.
            case "minLength": case "maxLength": return Count(value, 2048);
            case "minItems" or "maxItems": return Count(value, 256);
            case "minProperties" or "maxProperties": return Count(value, 64);
            // Rejected by the provider in every draft. Outside draft-07 the value is still
            // checked, so a malformed count reports InvalidSchema, the more severe verdict.
            case "minContains" or "maxContains":
                if (draft is not SchemaDraft.Draft7)
                    return Count(value, int.MaxValue) is not SchemaDisposition.InvalidSchema ? SchemaDisposition.ProviderRejected : SchemaDisposition.InvalidSchema;
                return SchemaDisposition.ProviderRejected;
            // Any boolean property schema, such as "name": true, makes the whole keyword
            // ProviderRejected.
            case "properties":
                return value.EnumerateObject().Any(child =>
                    child.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    ? SchemaDisposition.ProviderRejected : SchemaDisposition.Guaranteed;
            case "anyOf":
                return value.GetArrayLength() > 0 ? SchemaDisposition.Guaranteed : SchemaDisposition.ProviderRejected;
            // Exactly one branch is Guaranteed. Two or more branches are only OutsideGuarantee,
            // and an empty list is InvalidSchema.
            case "allOf":
                if (value.GetArrayLength() == 0) return SchemaDisposition.InvalidSchema;
                return value.GetArrayLength() is 1 ? SchemaDisposition.Guaranteed : SchemaDisposition.OutsideGuarantee;
            // Guaranteed only when DisjointTypes proves that no two branches can accept the same
            // JSON type.
            case "oneOf":
                if (value.GetArrayLength() == 0) return SchemaDisposition.InvalidSchema;
                return DisjointTypes(value) ? SchemaDisposition.Guaranteed : SchemaDisposition.OutsideGuarantee;
            // The array (tuple) form only reaches this point under draft-07. In other drafts Build
            // rejects it as InvalidSchema.
            case "items":
                return value.ValueKind is JsonValueKind.Array ? SchemaDisposition.ProviderRejected : SchemaDisposition.Guaranteed;
            case "prefixItems":
                return value.GetArrayLength() == 0 ? SchemaDisposition.InvalidSchema : SchemaDisposition.Guaranteed;
            case "$ref" or "$comment" or "$anchor" or "$schema" or "description" or "contentMediaType" or "title" or "$id" or "contentEncoding":
                return Shape(value.ValueKind is JsonValueKind.String);
            case "readOnly" or "deprecated" or "writeOnly":
                return Shape(value.ValueKind is JsonValueKind.True or JsonValueKind.False);
            case "examples":
                return Shape(value.ValueKind is JsonValueKind.Array);
            case "default" or "definitions" or "const" or "$defs" or "additionalProperties":
                return SchemaDisposition.Guaranteed;
            case "$dynamicRef":
                return value.ValueKind is JsonValueKind.String ? SchemaDisposition.OutsideGuarantee : SchemaDisposition.InvalidSchema;
            case "$dynamicAnchor":
                return value.ValueKind is not JsonValueKind.String ||
                    !ValidAnchor(value.GetString()!) ? SchemaDisposition.InvalidSchema : SchemaDisposition.OutsideGuarantee;
            case "then" or "else" or "$recursiveRef" or "not" or "if":
                return SchemaDisposition.OutsideGuarantee;
            // Unlisted keywords, including ones that are unknown or misspelled, are
            // OutsideGuarantee rather than errors.
            default:
                return SchemaDisposition.OutsideGuarantee;
        }
    }

    /// <summary>
    /// Scans the pattern text by hand without compiling it. Constructs the provider refuses become
    /// ProviderRejected, constructs outside the guarantee become OutsideGuarantee, and unbalanced
    /// parentheses become InvalidSchema. For example, "^[a-z]+(?:-[a-z]+)*$" is Guaranteed,
    /// "(\w)\1" is ProviderRejected and "a.b" is OutsideGuarantee.
    /// </summary>
    private static SchemaDisposition ClassifyPattern(JsonElement value)
    {
        if (value.ValueKind is not JsonValueKind.String) return SchemaDisposition.InvalidSchema;
        var text = value.GetString()!;
        var result = SchemaDisposition.Guaranteed;
        // Character classes are tracked as a single flag without nesting. An escaped bracket goes
        // through the escape branch and never toggles it.
        bool inClass = false;
        int groups = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '\\')
            {
                // Steps past the escaped character, so the loop's own increment moves on to the
                // character after it. A trailing lone backslash stops the scan as
                // OutsideGuarantee.
                if (++i == text.Length) return SchemaDisposition.OutsideGuarantee;
                char escaped = text[i];
                bool propertyClass = escaped is 'P' or 'p' && i + 1 < text.Length && text[i + 1] is '{';
                bool namedBackreference = escaped is 'k' && i + 1 < text.Length && text[i + 1] is '<';
                // Unicode property classes are refused anywhere. Backreferences (\1 to \9 and
                // \k<...>) and word boundaries are refused only outside a class, where they have
                // that meaning. Letter or digit escapes other than d, D, s, S, w, W, f, n, r, t, u
                // and x are OutsideGuarantee.
                if (propertyClass || (!inClass && (escaped is >= '1' and <= '9' or 'B' or 'b' || namedBackreference)))
                    result = Merge(result, SchemaDisposition.ProviderRejected);
                else if (char.IsAsciiLetterOrDigit(escaped)
                    && escaped is not 'D' and not 'S' and not 'W' and not 'd' and not 'f'
                        and not 'n' and not 'r' and not 's' and not 't' and not 'u'
                        and not 'w' and not 'x')
                    result = Merge(result, SchemaDisposition.OutsideGuarantee);
                continue;
            }
            if (c is '[') { inClass = true; continue; }
            if (c is ']') { inClass = false; continue; }
            // An unescaped dot outside a class is enough for OutsideGuarantee.
            if (!inClass && c is '.')
                result = Merge(result, SchemaDisposition.OutsideGuarantee);
            if (!inClass && c is '(')
            {
                groups++;
                // Inspects the character after "(?". Lookahead, lookbehind and inline flag groups
                // are ProviderRejected, and any other special group except "(?:" is
                // OutsideGuarantee, for example "(?<name>...)".
                if (i + 2 < text.Length && text[i + 1] is '?')
                {
                    char qualifier = text[i + 2];
                    bool lookbehind = qualifier is '<' && i + 3 < text.Length
                        && text[i + 3] is '!' or '=';
                    if (qualifier is '!' or '-' or '=' or 'i' or 'm' or 's' || lookbehind)
                        result = Merge(result, SchemaDisposition.ProviderRejected);
                    else if (qualifier is not ':')
                        result = Merge(result, SchemaDisposition.OutsideGuarantee);
                }
            }
            else if (!inClass && c is ')')
            {
                // A closing parenthesis with no open group is InvalidSchema straight away, as is
                // any group still open at the end.
                if (groups == 0) return SchemaDisposition.InvalidSchema;
                groups--;
            }
        }
        if (groups != 0) return SchemaDisposition.InvalidSchema;
        // An unclosed character class is only OutsideGuarantee, not invalid.
        return inClass ? Merge(result, SchemaDisposition.OutsideGuarantee) : result;
    }

    /// <summary>
    /// Checks a non-negative integer count against a guaranteed maximum. Non-numbers, negatives and
    /// fractions are InvalidSchema. A number that decimal cannot hold is OutsideGuarantee.
    /// </summary>
    private static SchemaDisposition Count(JsonElement value, int maximum)
    {
        if (value.ValueKind is not JsonValueKind.Number) return SchemaDisposition.InvalidSchema;
        if (!value.TryGetDecimal(out var number)) return SchemaDisposition.OutsideGuarantee;
        if (number < 0 || number != decimal.Truncate(number)) return SchemaDisposition.InvalidSchema;
        // The integral decimal is written back as JSON and compared with the original through
        // JsonMath.NumberCompare. Any difference is treated as InvalidSchema.
        var whole = JsonElement.Parse(number.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        if (JsonMath.NumberCompare(value, whole) != 0)
            return SchemaDisposition.InvalidSchema;
        return number > maximum ? SchemaDisposition.OutsideGuarantee : SchemaDisposition.Guaranteed;
    }

    /// <summary>
    /// True for an array of distinct strings, compared ordinally, each of which passes the optional
    /// check. An empty array passes, so callers that need at least one item must test the length
    /// themselves.
    /// </summary>
    private static bool UniqueStrings(JsonElement array, Func<JsonElement, bool>? supported = null)
    {
        if (array.ValueKind is not JsonValueKind.Array) return false;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind is not JsonValueKind.String || supported?.Invoke(item) is false ||
                !names.Add(item.GetString()!))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Requires a non-empty name. It must start with an ASCII letter, or with '_' in the plain form
    /// only, and continue with letters, digits, '-', '.' and '_'. The legacy form, used for
    /// draft-07 "#name" ids, also allows ':' in the rest of the name.
    /// </summary>
    private static bool ValidAnchor(string value, bool legacyFragment = false)
        => value is { Length: > 0 }
            && (char.IsAsciiLetter(value[0]) || !legacyFragment && value[0] is '_')
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_'
                || (legacyFragment && character is ':'));

    /// <summary>
    /// Keywords that have no meaning under the given draft. RetainSiblings and Unknown treat every
    /// keyword as active.
    /// </summary>
    private static bool InactiveKeyword(string name, SchemaDraft draft) => draft switch
    {
        SchemaDraft.Draft7 => name is "$defs" or "prefixItems" or "$dynamicRef"
            or "$vocabulary" or "dependentSchemas" or "unevaluatedItems"
            or "dependentRequired" or "unevaluatedProperties" or "$anchor"
            or "$dynamicAnchor" or "deprecated" or "contentSchema",
        SchemaDraft.Draft202012 => name is "additionalItems" or "dependencies",
        _ => false
    };

    /// <summary>
    /// What Build records for each indexed subschema: the base URI that $ref values resolve
    /// against, the draft in force, and the children Analyze should walk. AllowsBoolean is set only
    /// for boolean schemas in the additionalProperties position.
    /// </summary>
    private sealed record SchemaLocation(
        Uri BaseUri,
        SchemaDraft Draft,
        IReadOnlyList<JsonElement> AppliedChildren,
        bool AllowsBoolean = false);

    /// <summary>
    /// A schema registered under an $id (or the root), together with how its URI was formed.
    /// Resolve uses this origin to limit which reference forms may reach it.
    /// </summary>
    private sealed record SchemaResource(
        JsonElement Schema,
        ResourceOrigin Origin);

    /// <summary>
    /// Holds the results of one Build pass over a schema document. Locations, resources and anchors
    /// are filled only by Build and are then read by Analyze and Resolve.
    /// </summary>
    private sealed class SchemaIndex
    {
        internal SchemaDisposition Disposition { get; private set; }

        /// <summary>
        /// Returns false and sets Disposition to InvalidSchema on the first malformed value.
        /// Duplicates and conflicts only raise Disposition to OutsideGuarantee and the walk goes
        /// on.
        /// </summary>
        internal bool Build(JsonElement root)
        {
            var rootBase = new Uri("https://json-schema.invalid/root");
            _resources.Add(rootBase.AbsoluteUri, new(root, ResourceOrigin.Implicit));
            var pending = new Stack<(JsonElement Schema, Uri BaseUri,
                SchemaDraft Draft, ResourceOrigin Origin, bool AllowBoolean)>();
            // A root without $schema starts as RetainSiblings: $anchor is honoured and $ref does
            // not hide sibling keywords.
            pending.Push((root, rootBase, SchemaDraft.RetainSiblings, ResourceOrigin.Implicit, false));
            while (pending.TryPop(out var entry))
            {
                var schema = entry.Schema;
                // Boolean schemas are indexed with their position's AllowBoolean flag and have no
                // children.
                if (schema.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    Locations.Add(schema, new(entry.BaseUri, entry.Draft,
                        Array.Empty<JsonElement>(), entry.AllowBoolean));
                    continue;
                }
                if (schema.ValueKind is not JsonValueKind.Object)
                    return Reject(SchemaDisposition.InvalidSchema);
                var draft = entry.Draft;
                // A declared $schema must be an absolute URI. Only the draft-07 and 2020-12
                // metaschema URIs, with or without a trailing '#', are recognised. Any other URI
                // marks the subtree Unknown.
                if (schema.TryGetProperty("$schema", out var declaration))
                {
                    if (declaration.ValueKind is not JsonValueKind.String ||
                        !Uri.TryCreate(declaration.GetString(), UriKind.Absolute, out _))
                        return Reject(SchemaDisposition.InvalidSchema);
                    draft = declaration.GetString() switch
                    {
                        "http://json-schema.org/draft-07/schema" or
                        "http://json-schema.org/draft-07/schema#" => SchemaDraft.Draft7,
                        "https://json-schema.org/draft/2020-12/schema" or
                        "https://json-schema.org/draft/2020-12/schema#" =>
                            SchemaDraft.Draft202012,
                        _ => SchemaDraft.Unknown
                    };
                }
                // Unknown-draft subtrees are recorded but not descended into, so their $id,
                // anchors and nested schemas are never indexed.
                if (draft is SchemaDraft.Unknown)
                {
                    Locations.Add(schema, new(entry.BaseUri, draft,
                        Array.Empty<JsonElement>()));
                    continue;
                }
                var baseUri = entry.BaseUri;
                var origin = entry.Origin;
                // Under draft-07 a schema with $ref has its $id and $anchor ignored. Only $ref,
                // $defs and definitions are followed from it.
                bool refOnly = draft is SchemaDraft.Draft7 &&
                    schema.TryGetProperty("$ref", out _);
                if (!refOnly && schema.TryGetProperty("$id", out var id))
                {
                    if (id.ValueKind is not JsonValueKind.String ||
                        !Uri.TryCreate(baseUri, id.GetString(), out var resolved))
                        return Reject(SchemaDisposition.InvalidSchema);
                    var text = id.GetString()!;
                    // A draft-07 "#name" id is an anchor, not a new base. It is registered at its
                    // resolved URI, and a second schema claiming the same URI is OutsideGuarantee.
                    if (draft is SchemaDraft.Draft7 && text.StartsWith('#') && ValidAnchor(text[1..], true))
                    {
                        if (!_anchors.TryAdd(resolved.AbsoluteUri, schema))
                            Disposition = SchemaDisposition.OutsideGuarantee;
                    }
                    else
                    {
                        // Fragment includes the '#', so a length above 1 means the id carries a
                        // fragment.
                        if (resolved.Fragment.Length > 1)
                            Disposition = SchemaDisposition.OutsideGuarantee;
                        baseUri = resolved;
                        // Once any ancestor id was absolute, every nested resource stays Absolute.
                        // Otherwise the id's own form decides between Absolute and Relative.
                        origin = origin is ResourceOrigin.Absolute
                            || Uri.TryCreate(text, UriKind.Absolute, out _)
                            ? ResourceOrigin.Absolute : ResourceOrigin.Relative;
                        // Resources are keyed by URI without fragment. A different schema claiming
                        // a key already taken is OutsideGuarantee and keeps the first one.
                        var key = ResourceKey(baseUri);
                        if (_resources.TryGetValue(key, out var existing) &&
                            !existing.Schema.Equals(schema))
                            Disposition = SchemaDisposition.OutsideGuarantee;
                        else _resources[key] = new(schema, origin);
                    }
                }
                if (!refOnly && draft is SchemaDraft.Draft202012 or SchemaDraft.RetainSiblings &&
                    schema.TryGetProperty("$anchor", out var anchor))
                {
                    if (anchor.ValueKind is not JsonValueKind.String ||
                        anchor.GetString() is not { } value || !ValidAnchor(value))
                        return Reject(SchemaDisposition.InvalidSchema);
                    // Anchors are stored as full URIs, base plus fragment, so the same name under
                    // two different $id bases does not collide.
                    var fragment = new UriBuilder(baseUri) { Fragment = value }.Uri.AbsoluteUri;
                    if (!_anchors.TryAdd(fragment, schema))
                        Disposition = SchemaDisposition.OutsideGuarantee;
                }
                var applied = new List<JsonElement>();
                // Indexes a child and also records it as applied, so Analyze will walk it. Members
                // pushed directly onto pending are indexed only.
                void Enqueue(JsonElement child, bool allowsBoolean = false)
                {
                    pending.Push((child, baseUri, draft, origin, allowsBoolean));
                    applied.Add(child);
                }
                foreach (var property in schema.EnumerateObject())
                {
                    var child = property.Value;
                    if (InactiveKeyword(property.Name, draft)) continue;
                    if (refOnly && property.Name is not "$ref" and not "$defs" and not "definitions")
                        continue;
                    switch (property.Name)
                    {
                        // Draft-07 dependencies mixes two forms. Array values must be distinct
                        // property names, and object values are subschemas.
                        case "dependencies" when draft is SchemaDraft.Draft7:
                            if (child.ValueKind is not JsonValueKind.Object)
                                return Reject(SchemaDisposition.InvalidSchema);
                            foreach (var dependency in child.EnumerateObject())
                            {
                                if (dependency.Value.ValueKind is JsonValueKind.Array)
                                {
                                    if (!UniqueStrings(dependency.Value))
                                        return Reject(SchemaDisposition.InvalidSchema);
                                    continue;
                                }
                                Enqueue(dependency.Value);
                            }
                            break;
                        // Indexed so a $ref can target it, but never walked by Analyze directly.
                        case "contentSchema":
                            pending.Push((child, baseUri, draft, origin, false));
                            break;
                        // Each member must be an object so it can be enumerated. Definitions are
                        // indexed only, while property-like maps also become applied children.
                        case "$defs" or "definitions" or "properties" or "patternProperties" or "dependentSchemas":
                            if (child.ValueKind is not JsonValueKind.Object)
                                return Reject(SchemaDisposition.InvalidSchema);
                            foreach (var subschema in child.EnumerateObject())
                            {
                                pending.Push((subschema.Value, baseUri, draft, origin, false));
                                if (property.Name is not "$defs" and not "definitions")
                                    applied.Add(subschema.Value);
                            }
                            break;
                        case "allOf" or "anyOf" or "oneOf" or "prefixItems":
                            if (child.ValueKind is not JsonValueKind.Array)
                                return Reject(SchemaDisposition.InvalidSchema);
                            foreach (var subschema in child.EnumerateArray()) Enqueue(subschema);
                            break;
                        // Only draft-07 takes the tuple form here. Elsewhere an array value falls
                        // through to the case below, and Build then rejects it when it pops as a
                        // non-object.
                        case "items" when draft is SchemaDraft.Draft7 && child.ValueKind is JsonValueKind.Array:
                            foreach (var subschema in child.EnumerateArray()) Enqueue(subschema);
                            break;
                        case "items" or "propertyNames" or "unevaluatedItems" or "additionalItems" or "additionalProperties" or
                             "contains" or "not" or "if" or "then" or "else" or "unevaluatedProperties":
                            Enqueue(child, property.Name is "additionalProperties");
                            break;
                    }
                    // Every keyword also passes through ClassifyKeyword, except the $defs and
                    // definitions of a draft-07 $ref schema. Because of the short-circuit,
                    // GetString runs only after ClassifyKeyword has confirmed a $ref value is a
                    // string. $dynamicRef is already string-checked there, and both must also
                    // parse as URI references.
                    if (refOnly && property.Name is not "$ref" || ClassifyKeyword(property, draft)
                        is not SchemaDisposition.InvalidSchema &&
                        (property.Name is not "$ref" and not "$dynamicRef" ||
                        Uri.TryCreate(child.GetString(), UriKind.RelativeOrAbsolute, out _)))
                        continue;
                    return Reject(SchemaDisposition.InvalidSchema);
                }
                // The entry is added when the object is popped, before its children, so a parent
                // is always indexed before anything beneath it.
                Locations.Add(schema, new(baseUri, draft, applied));
            }
            return true;
        }

        private bool Reject(SchemaDisposition failure)
        {
            Disposition = failure;
            return false;
        }

        /// <summary>
        /// Resolves the reference against the location's base, finds the resource by its
        /// fragment-free URI, then tries an anchor, the resource root, or a JSON Pointer fragment
        /// in that order. It succeeds only if the target was indexed.
        /// </summary>
        internal bool Resolve(SchemaLocation location, JsonElement reference, out JsonElement target)
        {
            target = default;
            if (reference.ValueKind is not JsonValueKind.String ||
                reference.GetString() is not { } text ||
                !Uri.TryCreate(location.BaseUri, text, out var address))
                return false;
            var key = ResourceKey(address);
            if (!_resources.TryGetValue(key, out var resource)) return false;
            // The placeholder root can be reached only by an empty or fragment-only reference. An
            // absolute reference can reach only resources whose id chain is absolute.
            if (resource.Origin is ResourceOrigin.Implicit && text.Length > 0 && !text.StartsWith('#') ||
                resource.Origin is not ResourceOrigin.Absolute &&
                Uri.TryCreate(text, UriKind.Absolute, out _))
                return false;
            if (_anchors.TryGetValue(address.AbsoluteUri, out target)) return true;
            // With no fragment the reference means the resource itself. Otherwise the fragment
            // must be a JSON Pointer, for example "#/$defs/name" evaluated against that resource's
            // schema.
            if (address.Fragment.Length is 0) target = resource.Schema;
            else if (!JsonPointer.TryParse(address.Fragment, out var pointer) ||
                     pointer!.Evaluate(resource.Schema) is not { } evaluated) return false;
            else target = evaluated;
            // Rejects targets that Build never indexed, such as values inside enum or inside an
            // Unknown-draft subtree.
            return Locations.ContainsKey(target);
        }

        /// <summary>
        /// Strips the fragment so every reference into one resource maps to the same key.
        /// </summary>
        private static string ResourceKey(Uri address) =>
            new UriBuilder(address) { Fragment = string.Empty }.Uri.AbsoluteUri;

        internal Dictionary<JsonElement, SchemaLocation> Locations { get; } = new();
        private readonly Dictionary<string, SchemaResource> _resources = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the full URI including fragment, as built from $anchor or a draft-07 "#name"
        /// id.
        /// </summary>
        private readonly Dictionary<string, JsonElement> _anchors = new(StringComparer.Ordinal);
    }
    private enum SchemaDraft
    {
        Draft7,
        Draft202012,
        /// <summary>
        /// Draft assumed for a root with no $schema.
        /// </summary>
        RetainSiblings,
        /// <summary>
        /// Set for an unrecognised $schema. Such subtrees are skipped and reported as
        /// OutsideGuarantee.
        /// </summary>
        Unknown
    }

    private enum ResourceOrigin
    {
        Implicit,
        Relative,
        Absolute
    }

    /// <summary>
    /// Ordered from least to most severe. Merge and every caller depend on this declaration order.
    /// </summary>
    private enum SchemaDisposition
    {
        Guaranteed,
        OutsideGuarantee,
        ProviderRejected,
        InvalidSchema
    }

    /// <summary>
    /// True when every branch is an object with no $ref and a non-empty, fully known type, and no
    /// JSON type appears in two branches. For example, string (4) with number (96) is disjoint,
    /// while number (96) with integer (32) overlaps.
    /// </summary>
    private static bool DisjointTypes(JsonElement branches)
    {
        if (branches.ValueKind is not JsonValueKind.Array || branches.GetArrayLength() == 0)
            return false;
        var seen = 0;
        foreach (var branch in branches.EnumerateArray())
        {
            if (branch.ValueKind is not JsonValueKind.Object ||
                branch.TryGetProperty("$ref", out _) ||
                !branch.TryGetProperty("type", out var type))
                return false;
            var mask = 0;
            if (type.ValueKind is JsonValueKind.String) mask = TypeMask(type);
            else if (type.ValueKind is JsonValueKind.Array)
            {
                foreach (var candidate in type.EnumerateArray())
                {
                    var candidateMask = TypeMask(candidate);
                    if (candidateMask is 0) return false;
                    mask |= candidateMask;
                }
            }
            // A branch whose type array is empty gives mask 0 and fails here.
            if (mask is 0 || (seen & mask) > 0) return false;
            seen |= mask;
        }
        return true;
    }

    /// <summary>
    /// One bit per JSON type, with 0 for anything unknown or not a string. "number" is 96, which
    /// includes the integer bit 32, so number overlaps with integer in DisjointTypes.
    /// </summary>
    private static int TypeMask(JsonElement type) => type.ValueKind is not JsonValueKind.String ? 0 : type.GetString() switch
    {
        "null" => 1,
        "boolean" => 2,
        "string" => 4,
        "object" => 8,
        "array" => 16,
        "integer" => 32,
        "number" => 96,
        _ => 0
    };
}
