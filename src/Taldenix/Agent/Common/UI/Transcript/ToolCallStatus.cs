/*
 * Status of a tool call: running, succeeded or ended in error.
 */
using System.Collections.Immutable;

namespace Taldenix.Agent.Common.UI.Transcript;

public enum ToolCallStatus
{
	Running,
	Success,
	Error
}
