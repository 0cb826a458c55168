/*
 * Tracks which native modal dialogs are open: Enter adds a Scope to a shared list under a lock and
 * bumps a generation counter, and disposing that Scope removes it again. IsOpen and Current read
 * the same list, so closing scopes out of order is allowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

internal sealed class NativeModals : INativeModals
{
	private readonly Lock gate = new();

	private readonly List<Scope> scopes = [];

	/// <summary>
	/// Only Enter increments this, never a close, so a changed value shows a dialog opened since an
	/// earlier read even if it has closed again.
	/// </summary>
	private long generation;

	public bool IsOpen
	{
		get
		{
			using var _ = gate.EnterScope();
			return scopes.Count > 0;
		}
	}

	public long Generation => Interlocked.Read(ref generation);

	public string? Current
	{
		get
		{
			using var _ = gate.EnterScope();
			// The last entry is the most recently opened dialog still open.
			return scopes.Count > 0 ? scopes[^1].Dialog : null;
		}
	}

	public IDisposable Enter(string dialog)
	{
		ArgumentException.ThrowIfNullOrEmpty(dialog);

		var scope = new Scope(this, dialog);
		int open;
		using (gate.EnterScope())
		{
			Interlocked.Increment(ref generation);
			scopes.Add(scope);
			open = scopes.Count;
		}

		Log.Information("Native modal dialog {Dialog} opened; {OpenCount} open", dialog, open);

		return scope;
	}

	private sealed class Scope(NativeModals owner, string dialog) : IDisposable
	{
		private readonly long openedAt = Stopwatch.GetTimestamp();

		private int closed;

		internal string Dialog { get; } = dialog;

		public void Dispose()
		{
			// The exchange lets only the first Dispose remove and log; later calls return at once.
			if (Interlocked.Exchange(ref closed, 1) != 0)
			{
				return;
			}

			int open;
			using (owner.gate.EnterScope())
			{
				owner.scopes.Remove(this);
				open = owner.scopes.Count;
			}

			Log.Information(
				"Native modal dialog {Dialog} closed after {OpenFor}; {OpenCount} open",
				Dialog,
				Stopwatch.GetElapsedTime(openedAt),
				open);
		}
	}
}
