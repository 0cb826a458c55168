/*
 * Immutable positional records for remote settings, setting items, secrets, plugin toggles and
 * connection lists; being records, two instances with equal fields compare as equal.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Taldenix.Agent.Remote;
public sealed record RemoteOriginItem(string ItemKey, JsonElement Value, string Hash);
public sealed record RemoteSecretState(string SecretKey, string Name, bool IsSet);
public sealed record RemotePluginSet(string PluginId, bool Enabled);
public sealed record RemoteSettingSet(string OwnerId, Guid? ProjectId, string SettingKey, JsonElement Value);
/// <summary>
/// Unlike RemoteSettingSet, Value here is a nullable JsonElement, and the item is addressed by
/// origin kind, origin source id and item key alongside an expected hash.
/// </summary>
public sealed record RemoteSettingItemSet(string OwnerId, Guid? ProjectId, string SettingKey, string OriginKind, string OriginSourceId, string ItemKey, JsonElement? Value, string ExpectedHash);
public sealed record RemoteSettingItemSaved(string Hash);
public sealed record RemoteSecretSet(string OwnerId, string SecretKey, string Value);

public sealed record RemoteConnectionList(IReadOnlyList<RemoteProvider> Providers);
