/*
 * A disposable markdown view whose text and streaming flag can be set, and whose control is
 * exposed as View.
 */
using Avalonia.Controls;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Renderers;
using Markdig.Syntax;

namespace Taldenix.Agent.Common.UI.Transcript;

public interface ITranscriptMarkdown : IDisposable
{
	Control View { get; }

	string Text { get; set; }

	bool Streaming { get; set; }
}
