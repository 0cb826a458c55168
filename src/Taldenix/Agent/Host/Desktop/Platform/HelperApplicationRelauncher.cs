/*
 * Relaunches the application by starting a detached helper process and returning without waiting
 * for it. CreateStartInfo builds the helper's arguments: "relaunch", this process's id, then
 * either "open" with a bundle path or "exec" with an executable path and its arguments.
 * ScheduleRelaunch logs the reason, starts the helper and records the helper's process id.
 */
using System.Diagnostics;
using System.Globalization;
using Taldenix.Agent.Host.Core;
using Serilog;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>Starts the helper that waits for this process to exit and then relaunches the target.</summary>
internal sealed class HelperApplicationRelauncher : IApplicationRelauncher
{
	private readonly int parentProcessId;
	private readonly RelaunchTarget target;
	private readonly string helper;

	internal HelperApplicationRelauncher(int parentProcessId, RelaunchTarget target, string helper)
	{
		ArgumentNullException.ThrowIfNull(target);
		this.parentProcessId = parentProcessId;
		this.target = target;
		this.helper = helper;
	}

	public void ScheduleRelaunch(string reason)
	{
		ArgumentNullException.ThrowIfNull(reason);
		Log.Information("Scheduling an application relaunch after process {ProcessId} exits: {Reason}", parentProcessId, reason);
		// A null from Process.Start becomes an exception, so the caller never goes on as though a
		// helper were waiting. Disposing here releases only this side's Process object.
		using var process = Process.Start(CreateStartInfo(parentProcessId, target, helper))
			?? throw new InvalidOperationException("The relaunch helper did not start.");
		Log.Information("The relaunch helper {HelperProcessId} is waiting for process {ProcessId}", process.Id, parentProcessId);
	}

	internal static ProcessStartInfo CreateStartInfo(int parentProcessId, RelaunchTarget target, string helper)
	{
		ArgumentNullException.ThrowIfNull(target);
		// StartDetached asks that the helper not be tied to this process, because it must keep
		// running after this process exits.
		var start = new ProcessStartInfo(helper) { UseShellExecute = false, StartDetached = true };
		start.ArgumentList.Add("relaunch");
		// Invariant culture keeps the id as plain digits, for example 4821, in any locale.
		start.ArgumentList.Add(parentProcessId.ToString(CultureInfo.InvariantCulture));
		switch (target)
		{
			case BundleRelaunchTarget bundle:
				start.ArgumentList.Add("open");
				start.ArgumentList.Add(bundle.BundlePath);
				break;
			case ExecutableRelaunchTarget executable:
				start.ArgumentList.Add("exec");
				start.ArgumentList.Add(executable.ExecutablePath);
				foreach (var argument in executable.Arguments)
					start.ArgumentList.Add(argument);
				break;
			// Any other RelaunchTarget type fails here, before a helper is started.
			default:
				throw new ArgumentException($"Unknown relaunch target {target.GetType().Name}.", nameof(target));
		}
		return start;
	}
}
