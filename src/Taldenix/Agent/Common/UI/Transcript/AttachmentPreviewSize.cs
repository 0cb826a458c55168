/*
 * Two attachment preview sizes: a thumbnail and a display-size view.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Dialogs;

namespace Taldenix.Agent.Common.UI.Transcript;

public enum AttachmentPreviewSize
{
	Thumbnail,
	Display
}
