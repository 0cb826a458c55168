/*
 * Outcome of preparing a preview: a ready image, a document, or unavailable.
 */
namespace Taldenix.Agent.Common.UI.Transcript;

public enum PreviewState
{
	ReadyImage,
	Document,
	Unavailable
}
