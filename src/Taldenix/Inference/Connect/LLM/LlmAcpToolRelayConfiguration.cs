/*
 * Sets the tool relay's local endpoint, plus an optional advertised address, timeout and lease
 * duration.
 */
using System;
using System.Net;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAcpToolRelayConfiguration(
  IPEndPoint LocalEndpoint,
  IPAddress? AdvertisedAddress = null,
  TimeSpan? Timeout = null,
  TimeSpan? LeaseDuration = null
);
