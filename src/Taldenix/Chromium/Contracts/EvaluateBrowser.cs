/*
 * Records pairing a browser ID with a script to evaluate, and holding the evaluation result as a
 * JSON string.
 */
using System;

namespace Taldenix.Chromium.Contracts;

public sealed record EvaluateBrowser(Guid BrowserId, string Script);
public sealed record BrowserEvaluation(string Json);
