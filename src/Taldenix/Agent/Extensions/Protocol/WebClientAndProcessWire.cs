/*
 * Plain data records that carry web client options, HTTP send requests and results, and process
 * start and output events as message payloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.WebSockets;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>
/// TimeoutTicks and Account are nullable, so options can leave the timeout and account unset;
/// certificates travel as PKCS#12 bytes with their password.
/// </summary>
public sealed record WebClientOptionsWire(
    bool UseCookies,
    long? TimeoutTicks,
    IReadOnlyList<WebClientCertificateWire> ClientCertificates,
    OAuthAccount? Account = null);

public sealed record WebClientCertificateWire(byte[] Pkcs12Bytes, string Password);

public sealed record WebCreateClientParams(WebClientOptionsWire? Options);

/// <summary>
/// Each header name maps to an array, so a repeated header keeps all its values.
/// </summary>
public sealed record WebSendParams(
    Guid HandleId,
    string Method,
    string Uri,
    IReadOnlyDictionary<string, string[]> Headers,
    IReadOnlyDictionary<string, string[]> ContentHeaders,
    byte[] Body);

public sealed record WebSendResult(
    int StatusCode,
    string? ReasonPhrase,
    IReadOnlyDictionary<string, string[]> Headers,
    IReadOnlyDictionary<string, string[]> ContentHeaders,
    byte[] Body);

public sealed record ProcessStarted(Guid HandleId, ProcessSnapshot Snapshot);

public sealed record ProcessOutput(Guid HandleId, ProcessOutputChannel Stream, byte[] Data);
