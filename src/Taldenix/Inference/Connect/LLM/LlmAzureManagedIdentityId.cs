/*
 * Names a user-assigned managed identity in one of three forms: client ID, resource ID or object
 * ID. The JSON "type" value selects the form, and each form wraps a single string. The string is
 * passed through CallerData.Id both at construction and on init.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

[JsonPolymorphic( UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization, TypeDiscriminatorPropertyName = "type" )]
[JsonDerivedType( typeof(ClientId), "client-id" )]
[JsonDerivedType( typeof(ResourceId), "resource-id" )]
[JsonDerivedType( typeof(ObjectId), "object-id" )]
[JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
public abstract record LlmAzureManagedIdentityId
{
    /// <summary>
    /// Limits derivation to this assembly, keeping the three listed discriminators as the variants
    /// known to serialization.
    /// </summary>
    private protected LlmAzureManagedIdentityId()
    {
    }

    [JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
    public sealed record ClientId( string Value ) : LlmAzureManagedIdentityId
    {
        /// <summary>
        /// Whether set by constructor or initializer, the value passes through CallerData.Id, and a
        /// JSON object missing it fails to deserialize.
        /// </summary>
        [JsonRequired]
        public string Value { get; init => field = CallerData.Id( value ); } = CallerData.Id( Value );

        public override string ToString() => "ClientId { <configuration> }";
    }

    [JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
    public sealed record ResourceId( string Value ) : LlmAzureManagedIdentityId
    {
        [JsonRequired]
        public string Value { get; init => field = CallerData.Id( value ); } = CallerData.Id( Value );

        public override string ToString() => "ResourceId { <configuration> }";
    }

    [JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
    public sealed record ObjectId( string Value ) : LlmAzureManagedIdentityId
    {
        [JsonRequired]
        public string Value { get; init => field = CallerData.Id( value ); } = CallerData.Id( Value );

        /// <summary>
        /// Like its siblings, it returns constant text so the identifier value stays out of logs.
        /// </summary>
        public override string ToString() => "ObjectId { <configuration> }";
    }
}
