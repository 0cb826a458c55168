/*
 * Classifies transcript rows as a message, activity, streaming output or a queued message, so code
 * building or handling rows can branch on kind.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Composition;

namespace Taldenix.Agent.Common.UI.Transcript;

public enum TranscriptRowKind
{
	Message,
	Activity,
	Streaming,
	Queued
}
