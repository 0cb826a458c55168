/*
 * Builds System.Text.Json type metadata for six runtime authentication and login types, and each
 * of them is handled entirely by a CallerAuthorityConverter of that same type. Any other type gets
 * null from RuntimeMetadata.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LlmRuntimeAuthenticationJson
{
    /// <summary>
    /// The match is by exact type equality, so a subclass or an interface implementation asked for
    /// under its own type does not match; for example, a concrete class implementing ILlmAuthPrompt
    /// returns null.
    /// </summary>
    internal static JsonTypeInfo? RuntimeMetadata(
        Type type,
        JsonSerializerOptions options)
    {
        if (type == typeof(LlmAgentRuntimeLaunchInputs))
        {
            // CreateValueInfo yields value-kind metadata, so no properties of the type are
            // discovered, and reading and writing go only through the given converter.
            return JsonMetadataServices.CreateValueInfo<LlmAgentRuntimeLaunchInputs>(
                options,
                new CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>());
        }

        if (type == typeof(LlmAgentRuntimeLoginServices))
        {
            return JsonMetadataServices.CreateValueInfo<LlmAgentRuntimeLoginServices>(
                options,
                new CallerAuthorityConverter<LlmAgentRuntimeLoginServices>());
        }

        if (type == typeof(ILlmAgentRuntimeLoginTerminalFactory))
        {
            return JsonMetadataServices.CreateValueInfo<
                ILlmAgentRuntimeLoginTerminalFactory>(
                    options,
                    new CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>());
        }

        if (type == typeof(ILlmAgentRuntimeAuthentication))
        {
            return JsonMetadataServices.CreateValueInfo<
                ILlmAgentRuntimeAuthentication>(
                    options,
                    new CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>());
        }

        if (type == typeof(LlmAgentRuntimeLoginTerminalRequest))
        {
            return JsonMetadataServices.CreateValueInfo<
                LlmAgentRuntimeLoginTerminalRequest>(
                    options,
                    new CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>());
        }

        if (type == typeof(ILlmAuthPrompt))
        {
            return JsonMetadataServices.CreateValueInfo<ILlmAuthPrompt>(
                options,
                new CallerAuthorityConverter<ILlmAuthPrompt>());
        }

        // Null signals that this method has no metadata for the type.
        return null;
    }
}
