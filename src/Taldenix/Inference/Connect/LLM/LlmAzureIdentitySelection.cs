/*
 * Describes which Azure identity to authenticate with, as a closed family of immutable records
 * read from and written to JSON. The "type" property picks the variant: for example,
 * "client-secret" yields ServicePrincipalSecret. Unknown properties are rejected at both the base
 * and the variant level. Every stored value passes through a CallerData helper, whichever way it
 * is set, and ToString never prints the stored values.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Serializing an instance whose runtime type is not listed below throws, rather than silently
/// writing only the base shape.
/// </summary>
[JsonPolymorphic( UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization, TypeDiscriminatorPropertyName = "type" )]
[JsonDerivedType( typeof(ServicePrincipalSecret), "client-secret" )]
[JsonDerivedType( typeof(ServicePrincipalCertificate), "client-certificate" )]
[JsonDerivedType( typeof(WorkloadIdentity), "workload" )]
[JsonDerivedType( typeof(SystemAssignedManagedIdentity), "system-managed" )]
[JsonDerivedType( typeof(UserAssignedManagedIdentity), "user-managed" )]
[JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
public abstract record LlmAzureIdentitySelection
{
    /// <summary>
    /// private protected means only types in this assembly can derive, so outside code cannot add
    /// variants that the discriminator list would not know.
    /// </summary>
    private protected LlmAzureIdentitySelection()
    {
    }

    [JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
    public sealed record ServicePrincipalSecret( string TenantId, string ClientId ) : LlmAzureIdentitySelection
    {
        /// <summary>
        /// The property initializer sends the primary-constructor argument through CallerData.Id,
        /// and the init accessor does the same for object initializers and with expressions, so no
        /// way of setting the value skips that call. JsonRequired makes deserialization fail when
        /// the property is absent.
        /// </summary>
        [JsonRequired]
        public string TenantId { get; init => field = CallerData.Id( value ); } = CallerData.Id( TenantId );

        [JsonRequired]
        public string ClientId { get; init => field = CallerData.Id( value ); } = CallerData.Id( ClientId );

        /// <summary>
        /// Fixed text replaces the record's generated member listing, so logging an instance does
        /// not print tenant or client identifiers.
        /// </summary>
        public override string ToString() => "ServicePrincipalSecret { <configuration> }";
    }

    [JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
    public sealed record ServicePrincipalCertificate( string TenantId, string ClientId ) : LlmAzureIdentitySelection
    {
        [JsonRequired]
        public string TenantId { get; init => field = CallerData.Id( value ); } = CallerData.Id( TenantId );

        [JsonRequired]
        public string ClientId { get; init => field = CallerData.Id( value ); } = CallerData.Id( ClientId );

        public override string ToString() => "ServicePrincipalCertificate { <configuration> }";
    }

    [JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
    public sealed record WorkloadIdentity( string TenantId, string ClientId, string FederatedTokenFile ) : LlmAzureIdentitySelection
    {
        [JsonRequired]
        public string TenantId { get; init => field = CallerData.Id( value ); } = CallerData.Id( TenantId );

        [JsonRequired]
        public string ClientId { get; init => field = CallerData.Id( value ); } = CallerData.Id( ClientId );

        /// <summary>
        /// Unlike the two identifiers, the token file location goes through CallerData.Path.
        /// </summary>
        [JsonRequired]
        public string FederatedTokenFile { get; init => field = CallerData.Path( value ); } = CallerData.Path( FederatedTokenFile );

        public override string ToString() => "WorkloadIdentity { <configuration> }";
    }

    /// <summary>
    /// This variant has no members, so its JSON is only the discriminator, e.g.
    /// {"type":"system-managed"}.
    /// </summary>
    [JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
    public sealed record SystemAssignedManagedIdentity() : LlmAzureIdentitySelection
    {
        public override string ToString() => "SystemAssignedManagedIdentity { <configuration> }";
    }

    [JsonUnmappedMemberHandling( JsonUnmappedMemberHandling.Disallow )]
    public sealed record UserAssignedManagedIdentity( LlmAzureManagedIdentityId Id ) : LlmAzureIdentitySelection
    {
        /// <summary>
        /// The nested identifier is itself polymorphic, so its JSON object carries its own inner
        /// "type" next to the outer one.
        /// </summary>
        [JsonRequired]
        public LlmAzureManagedIdentityId Id { get; init => field = CallerData.Required( value ); } = CallerData.Required( Id );

        public override string ToString() => "UserAssignedManagedIdentity { <configuration> }";
    }
}
