/*
 * Result codes for beginning and saving an edit of a queued transcript message.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Common.UI.Transcript;

public enum QueueBeginStatus
{
	Held,
	NotWaiting,
	/// <summary>
	/// NotWaiting occurs in both result enums, one for beginning and one for saving.
	/// </summary>
	EditedElsewhere
}

public enum QueueSaveStatus
{
	Saved,
	NotWaiting,
	HoldEnded
}
