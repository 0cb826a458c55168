namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Marks a record protocol DTO as secret-bearing.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SecretRecordAttribute : Attribute;
