/*
 * Declares a single call that produces a capture of hang evidence.
 */
namespace Taldenix.Agent.Host.Desktop;

internal interface IHangEvidence
{
    HangEvidenceCapture Capture();
}
