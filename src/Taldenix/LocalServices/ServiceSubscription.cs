using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// A live subscription to a service, held by the process that spawned or attached to it. The subscription is the
/// lifetime: dispose it to say the subscriber is gone.
/// </summary>
/// <remarks>
/// After the subscription is established a receive loop owns the reading side of the socket. Events are raised on that
/// loop, so an <see cref="EventReceived"/> handler must not block on the subscriber's work; calls the service makes back
/// run on tasks of their own.
/// </remarks>
public sealed partial class ServiceSubscription : IServiceSubscription, IAsyncDisposable
{
	/// <summary>The most a callback's result may carry: 64 KiB short of 1 MiB.</summary>
	private const int CallbackPayloadLimit = 1024 * 1024 - 64 * 1024;

	private readonly ServicePeer peer;
	private readonly Task receiver;
	private readonly object gate = new();
	private readonly Dictionary<Guid, PendingCall> pending = [];
	private readonly Dictionary<Guid, RunningCallback> callbacks = [];
	private readonly FrameGate frames = new();
	private readonly CancellationTokenSource stopping = new();
	private readonly TaskCompletionSource<ServiceErrorCode?> closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly SemaphoreSlim slots = new(32);
	private readonly SemaphoreSlim writeSlots = new(24);
	private readonly SemaphoreSlim longSaveSlots = new(4);
	private Task? disposal;
	private string? closeReason;

	/// <summary>Handles requests the service makes back over this subscription; the responses to them ride here too.</summary>
	public ServiceCallbackHandler? CallbackHandler { get; set; }

	/// <summary>Calls the service made back, each running on its own task so the one reading the socket is freed to
	/// finish a reply - or to send the cancel or connection failure that ends a call whose reply never comes back.</summary>
	private void StartCallback(CapabilityRequestMessage request)
	{
		CheckBusinessEpoch(request.Epoch);
		// A callback without a positive deadline cannot be bounded, so the whole frame is refused
		// as malformed.
		if (request.DeadlineMilliseconds <= 0)
		{
			throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
		}

		CancellationTokenSource running = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
		running.CancelAfter(request.DeadlineMilliseconds);
		RunningCallback callback = new(running);
		lock (gate)
		{
			// A reused callback id is a protocol error; the new source is disposed because no
			// callback will own it.
			if (!callbacks.TryAdd(request.CallbackId, callback))
			{
				running.Dispose();
				throw new ServiceProtocolException(ServiceErrorCode.DuplicateRequestId);
			}

			// Started under the lock so Completion is set before any snapshot in DisposeCoreAsync
			// can read it.
			callback.Completion = Task.Run(() => RunCallbackAsync(request, callback));
		}
	}

	private void CancelCallback(CancelMessage cancel)
	{
		CheckBusinessEpoch(cancel.Epoch);
		RunningCallback? callback;
		lock (gate)
		{
			callbacks.TryGetValue(cancel.RequestId, out callback);
		}

		// A Cancel for an unknown or finished callback is ignored, since it may race with the
		// callback's own end.
		callback?.Cancel();
	}

	private static ServiceCallbackResult Failed(ServiceErrorCode code, string? reason = null) =>
			new(ServiceResultStatus.OperationFailed, null, new ServiceError(code, Guid.NewGuid(), reason));

	/// <summary>Runs one callback through the registered handler and answers the service with its result.</summary>
	private async Task RunCallbackAsync(CapabilityRequestMessage request, RunningCallback callback)
	{
		ServiceCallbackResult result;
		try
		{
			result = CallbackHandler is { } handler
					? await handler(request, callback.Token).ConfigureAwait(false)
					: Failed(ServiceErrorCode.UnknownOperation, $"no handler answers {request.Operation}");
			if (result.Payload is { } payload && System.Text.Encoding.UTF8.GetByteCount(payload.GetRawText()) > CallbackPayloadLimit)
			{
				result = Failed(ServiceErrorCode.InvalidFrame, $"{request.Operation}'s result exceeds the callback limit");
			}
		}
		catch (OperationCanceledException) when (callback.Token.IsCancellationRequested)
		{
			result = new ServiceCallbackResult(ServiceResultStatus.Cancelled);
		}
		catch (Exception exception)
		{
			result = Failed(ServiceErrorCode.Internal, $"{request.Operation} failed: {exception.GetType().Name}");
		}

		try
		{
			await SendAsync(new CapabilityResultMessage(Identity.Epoch, request.CallbackId, result.Status, result.Payload, result.Error),
					stopping.Token).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
		{
			// The subscription is closing; its receive loop reports why.
		}
		finally
		{
			lock (gate)
			{
				callbacks.Remove(request.CallbackId);
			}

			callback.Dispose();
		}
	}
	private ServiceSubscription(ServicePeer peer)
	{
		this.peer = peer;
		// The loop starts in the constructor, so it runs only on a stream whose handshake already
		// succeeded; nothing else reads the socket afterwards.
		receiver = ReceiveAsync();
	}

	/// <summary>The service's current incarnation and admitted subscription accounting.</summary>
	public WelcomeMessage Identity => peer.Welcome;

	/// <summary>Completes with the error code the subscription ended on, or with null when the subscriber disposed it;
	/// the reason is held in <see cref="CloseReason"/>. The close happens once.</summary>
	public Task<ServiceErrorCode?> Closed => closed.Task;

	/// <summary>Why the subscription closed, or nothing while it is open. A diagnostic, not a contract: the wording is
	/// for people.</summary>
	public string? CloseReason
	{
		get
		{
			lock (gate)
			{
				return closeReason;
			}
		}
	}

	public static async Task<ServiceSubscription> SubscribeAsync(ServicePeer peer, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(peer);
		try
		{
			using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			deadline.CancelAfter(ServiceProtocol.FirstSubscriberDeadline);
			await ServiceFrameCodec.WriteAsync(peer.Stream, new SubscribeMessage(peer.Welcome.Epoch), deadline.Token).ConfigureAwait(false);
			ServiceMessage? message = await ServiceFrameCodec.ReadAsync(peer.Stream, deadline.Token).ConfigureAwait(false);
			if (message is null)
			{
				throw new ServiceProtocolException(ServiceErrorCode.Unavailable);
			}

			if (message is ProtocolErrorMessage rejection)
			{
				throw new ServiceProtocolException(rejection.Error.Code);
			}

			if (message is DrainingMessage drain)
			{
				// A Draining for this epoch means the service is shutting down; for another epoch
				// it belongs to a different incarnation.
				throw new ServiceProtocolException(drain.Epoch == peer.Welcome.Epoch ? ServiceErrorCode.Draining : ServiceErrorCode.IncompatibleEpoch);
			}

			// The acknowledgement must echo both the epoch and the connection id from the welcome,
			// or the handshake fails.
			if (message is not SubscribeAckMessage { Epoch: var epoch } acknowledged
					|| epoch != peer.Welcome.Epoch || acknowledged.ConnectionId != peer.Welcome.ConnectionId)
			{
				throw new ServiceProtocolException(ServiceErrorCode.HandshakeFailed);
			}

			return new ServiceSubscription(peer);
		}
		catch
		{
			// On any failure the peer is disposed here, because no subscription exists to own it.
			await peer.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	private async Task ReceiveAsync()
	{
		try
		{
			while (!stopping.IsCancellationRequested)
			{
				ServiceMessage? message = await ServiceFrameCodec.ReadAsync(peer.Stream, stopping.Token).ConfigureAwait(false);
				switch (message)
				{
					// A Draining for another epoch falls through to the default branch and ends
					// the subscription as IncompatibleEpoch.
					case DrainingMessage { Epoch: var epoch } when epoch == Identity.Epoch:
						Finish(ServiceErrorCode.Draining, "the service is draining");
						return;
					case ProtocolErrorMessage failure:
						Finish(failure.Error.Code, $"the service ended the subscription with {failure.Error.Code}");
						return;
					case AcceptedMessage or ResultMessage or BlobChunkMessage or EventMessage:
						await ReceiveBusinessAsync(message).ConfigureAwait(false);
						break;
					case CapabilityRequestMessage request:
						StartCallback(request);
						break;
					case CancelMessage cancel:
						CancelCallback(cancel);
						break;
					case null:
						Finish(ServiceErrorCode.Unavailable, "the service closed the connection");
						return;
					default:
						Finish(message is DrainingMessage ? ServiceErrorCode.IncompatibleEpoch : ServiceErrorCode.HandshakeFailed,
								$"the service sent an unexpected {message.GetType().Name}");
						return;
				}
			}
		}
		catch (ServiceProtocolException exception)
		{
			Finish(exception.Code, $"a frame from the service was refused: {exception.Code}");
		}
		catch (InvalidDataException exception)
		{
			Finish(ServiceErrorCode.MalformedFrame, $"a frame from the service could not be read: {exception.Message}");
		}
		catch (IOException exception)
		{
			Finish(ServiceErrorCode.Unavailable, $"reading from the service failed: {Describe(exception)}");
		}
		catch (OperationCanceledException) when (stopping.IsCancellationRequested)
		{
		}
		catch (ObjectDisposedException) when (stopping.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			Finish(ServiceErrorCode.Unavailable, $"the receive loop failed: {Describe(exception)}");
			// Rethrown so an unexpected fault is not swallowed: DisposeAsync, which awaits this
			// task, sees it.
			throw;
		}
	}

	private async Task SendAsync(ServiceMessage message, CancellationToken cancellationToken, CallWaits? waits = null)
	{
		using FrameGate.Hold hold = await frames.EnterAsync(message, cancellationToken).ConfigureAwait(false);
		waits?.Add(hold.Waited);
		try
		{
			await ServiceFrameCodec.WriteAsync(peer.Stream, message, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			// A failed write leaves the stream in an unknown state, so the whole subscription
			// ends.
			Finish(ServiceErrorCode.Unavailable, $"writing a {message.GetType().Name} failed: {Describe(exception)}");
			throw;
		}
	}

	internal Task RequestStopAsync(CancellationToken cancellationToken) =>
			SendAsync(new StopMessage(Identity.Epoch), cancellationToken);

	private static string Describe(Exception error) => $"{error.GetType().Name}: {error.Message}";

	/// <summary>
	/// Only the first call records a reason and code; later ones return at once, so the earliest
	/// cause of the close is the one kept.
	/// </summary>
	private void Finish(ServiceErrorCode? code, string reason)
	{
		lock (gate)
		{
			if (closed.Task.IsCompleted)
			{
				return;
			}

			closeReason = reason;
			closed.SetResult(code);
			// Every waiting caller is released with an unknown outcome rather than left waiting
			// for a reply that can no longer come.
			foreach (PendingCall call in pending.Values)
			{
				call.Accepted.TrySetResult(false);
				call.Result.TrySetResult(UnknownResult());
			}
		}

		// Cancelling and disposing the stream outside the lock wakes the receive loop and any
		// writer blocked on the socket.
		stopping.Cancel();
		peer.Stream.Dispose();
	}

	/// <summary>Tells the service the subscriber is gone, then waits for the calls and callbacks still running before
	/// releasing the connection.</summary>
	public ValueTask DisposeAsync()
	{
		lock (gate)
		{
			// Concurrent or repeated disposals share one task, so the Unsubscribe is sent and the
			// resources are released once.
			return new ValueTask(disposal ??= DisposeCoreAsync());
		}
	}

	private async Task DisposeCoreAsync()
	{
		try
		{
			// Unsubscribe is skipped once the connection has already ended, since there is nothing
			// left to write to.
			if (!closed.Task.IsCompleted)
			{
				using CancellationTokenSource closing = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
				closing.CancelAfter(ServiceProtocol.ClosingWriteDeadline);
				await SendAsync(new UnsubscribeMessage(Identity.Epoch), closing.Token).ConfigureAwait(false);
			}
		}
		catch (IOException)
		{
		}
		catch (OperationCanceledException)
		{
		}
		catch (ObjectDisposedException)
		{
		}
		finally
		{
			// Finish runs even when the Unsubscribe failed or timed out, so the receive loop
			// always stops before it is awaited.
			Finish(null, "the subscriber closed it");
			await receiver.ConfigureAwait(false);
			Task[] outstanding;
			lock (gate)
			{
				// Snapshot taken after the receive loop has ended, so no new callback can be added
				// behind it.
				outstanding = [.. pending.Values.Select(call => call.Finished.Task), .. callbacks.Values.Select(callback => callback.Completion)];
			}

			// The peer is disposed only after calls and callbacks have ended, so none writes to a
			// released connection.
			await Task.WhenAll(outstanding).ConfigureAwait(false);
			await peer.DisposeAsync().ConfigureAwait(false);
			stopping.Dispose();
			frames.Dispose();
		}
	}

	/// <summary>Raised on the receive loop for each event the service sends; a handler that blocks stops the
	/// subscription from reading.</summary>
	public event Action<EventMessage>? EventReceived;

	/// <summary>Time a call's frames spent waiting for the write order, reported once the call has ended when it reaches
	/// <see cref="ServiceProtocol.ReportedFrameWait"/>.</summary>
	/// <remarks>Raised on the calling task, not from the receive loop, so a handler that stalls here delays that one
	/// caller's return.</remarks>
	public event Action<ServiceCallWait>? CallWaited;

	public async Task<ServiceCallResult> InvokeAsync(string operation, Stream body, int deadlineMilliseconds, ServiceRequestClass requestClass,
			CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(operation);
		ArgumentNullException.ThrowIfNull(body);
		ArgumentOutOfRangeException.ThrowIfNegative(deadlineMilliseconds);
		if (!Enum.IsDefined(requestClass))
		{
			throw new ArgumentOutOfRangeException(nameof(requestClass));
		}

		cancellationToken.ThrowIfCancellationRequested();
		long waiting = System.Diagnostics.Stopwatch.GetTimestamp();
		// A save holds a write slot and a call slot; a long save also holds a long-save slot of its own.
		SemaphoreSlim[] reservations = requestClass switch
		{
			ServiceRequestClass.LongSave => [longSaveSlots, writeSlots, slots],
			ServiceRequestClass.Save => [writeSlots, slots],
			_ => [slots],
		};
		using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token);
		// With no deadline from the caller the wait is bounded by the subscription's own lifetime instead.
		CancellationToken waitingToken = deadlineMilliseconds == 0 ? lifetime.Token : cancellationToken;
		int held = 0;
		try
		{
			while (held < reservations.Length)
			{
				// Slots are taken in a fixed order, long-save then write then call, so two callers
				// cannot each hold one and wait on the other; each wait gets only the deadline
				// left after the ones before it.
				if (!await reservations[held].WaitAsync(Remaining(deadlineMilliseconds, waiting), waitingToken).ConfigureAwait(false))
				{
					return new ServiceCallResult(ServiceResultStatus.OperationFailed, null, null,
							new ServiceError(ServiceErrorCode.Backpressure, Guid.NewGuid(),
							$"{operation} waited its whole {deadlineMilliseconds} ms deadline for the connection's {requestClass} request slots"));
				}

				held++;
			}

			// A deadline spent during the waits still goes out as 1 ms, because 0 would tell the
			// service there is no deadline at all.
			return await SendRequestAsync(operation, body, deadlineMilliseconds == 0 ? 0 : Math.Max(1, Remaining(deadlineMilliseconds, waiting)),
					requestClass, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			// Only the slots actually taken are released, in reverse order of taking.
			for (int index = held - 1; index >= 0; index--)
			{
				reservations[index].Release();
			}
		}
	}

	/// <summary>The deadline left after the waits before it, for what is still governed by it.</summary>
	private static int Remaining(int deadlineMilliseconds, long since) => deadlineMilliseconds == 0
			? -1
			: Math.Max(0, deadlineMilliseconds - (int)System.Diagnostics.Stopwatch.GetElapsedTime(since).TotalMilliseconds);

	private async Task<ServiceCallResult> SendRequestAsync(string operation, Stream body, int deadlineMilliseconds,
			ServiceRequestClass requestClass, CancellationToken cancellationToken)
	{
		Guid requestId = Guid.NewGuid();
		Guid transferId = Guid.NewGuid();
		PendingCall call = new();
		CallWaits waits = new();
		lock (gate)
		{
			// Checked under the same lock Finish takes, so a call is never added after the pending
			// calls have been released.
			if (closed.Task.IsCompleted)
			{
				throw new ServiceProtocolException(ServiceErrorCode.Unavailable);
			}

			pending.Add(requestId, call);
		}

		try
		{
			await SendAsync(new RequestMessage(Identity.Epoch, requestId, operation, 1, deadlineMilliseconds, ServiceBodyTransfer.Reference(transferId)),
					stopping.Token, waits).ConfigureAwait(false);

			using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			if (deadlineMilliseconds != 0)
			{
				lifetime.CancelAfter(deadlineMilliseconds);
			}

			// Started before Accepted is awaited, so a deadline that passes while the service is
			// still deciding still sends a Cancel.
			Task cancellation = SendCancelAsync(operation, requestId, call.Result.Task, waits, lifetime.Token);
			try
			{
				// Not bounded here: the deadline only sends a Cancel, and the call still waits for the service's answer;
				// a closed subscription completes it with an unknown outcome.
				bool accepted = await call.Accepted.Task.ConfigureAwait(false);
				if (accepted)
				{
					// The body follows only once the service has accepted the call.
					await ServiceBodyTransfer.SendAsync(Identity.Epoch, requestId, transferId, body,
							(message, token) => SendAsync(message, token, waits), stopping.Token).ConfigureAwait(false);
				}

				return await call.Result.Task.ConfigureAwait(false);
			}
			finally
			{
				// This also releases the cancel watcher when the body send throws, so awaiting it
				// below cannot hang.
				call.Result.TrySetResult(UnknownResult());
				await cancellation.ConfigureAwait(false);
			}
		}
		catch (Exception exception)
				when (exception is IOException or OperationCanceledException or ObjectDisposedException)
		{
			Finish(ServiceErrorCode.Unavailable, $"{operation} could not be sent: {Describe(exception)}");
			return UnknownResult();
		}
		catch (Exception exception)
		{
			Finish(ServiceErrorCode.Unavailable, $"{operation}'s request body failed: {Describe(exception)}");
			throw;
		}
		finally
		{
			// Removing the call and completing Finished under the lock keeps DisposeCoreAsync's
			// snapshot consistent with the pending set.
			lock (gate)
			{
				pending.Remove(requestId);
				call.Transfer?.Dispose();
				call.Finished.TrySetResult();
			}

			Report(operation, requestClass, waits.Total);
		}
	}

	private void Report(string operation, ServiceRequestClass requestClass, TimeSpan waited)
	{
		if (waited < ServiceProtocol.ReportedFrameWait)
		{
			return;
		}

		try
		{
			CallWaited?.Invoke(new ServiceCallWait(operation, requestClass, waited));
		}
		catch (Exception)
		{
			// A subscriber's metrics code must not fail the call it watches.
		}
	}

	private async Task SendCancelAsync(string operation, Guid requestId, Task result, CallWaits waits, CancellationToken cancellationToken)
	{
		TaskCompletionSource cancelled = new(TaskCreationOptions.RunContinuationsAsynchronously);
		using CancellationTokenRegistration registration = cancellationToken.Register(() => cancelled.TrySetResult());
		// Whichever comes first wins: a result that arrives before the deadline or the caller's
		// token means no Cancel is ever written.
		Task first = await Task.WhenAny(result, cancelled.Task).ConfigureAwait(false);
		// Both can be ready together; a result already in hand still suppresses the Cancel, so a
		// finished call is never cancelled after the fact.
		if (!ReferenceEquals(first, cancelled.Task) || result.IsCompleted)
		{
			return;
		}

		try
		{
			await SendAsync(new CancelMessage(Identity.Epoch, requestId), stopping.Token, waits).ConfigureAwait(false);
		}
		catch (Exception exception)
				when (exception is IOException or OperationCanceledException or ObjectDisposedException)
		{
			Finish(ServiceErrorCode.Unavailable, $"the Cancel for {operation} could not be sent: {Describe(exception)}");
		}
	}

	private async Task ReceiveBusinessAsync(ServiceMessage message)
	{
		if (message is EventMessage eventMessage)
		{
			CheckBusinessEpoch(eventMessage.Epoch);
			EventReceived?.Invoke(eventMessage);
			return;
		}

		Guid requestId = message switch
		{
			AcceptedMessage accepted => accepted.RequestId,
			ResultMessage result => result.RequestId,
			BlobChunkMessage chunk => chunk.RequestId,
			_ => throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame),
		};
		PendingCall call;
		lock (gate)
		{
			// A frame for a request this side never sent or has already finished with is a
			// protocol error, not something to ignore.
			call = pending.GetValueOrDefault(requestId) ?? throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
		}

		switch (message)
		{
			case AcceptedMessage accepted:
				CheckBusinessEpoch(accepted.Epoch);
				if (!call.Accepted.TrySetResult(true))
				{
					throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
				}

				break;
			case BlobChunkMessage chunk:
				CheckBusinessEpoch(chunk.Epoch);
				// Chunks are legal only between an Accepted of true and the terminal result;
				// anything else ends the subscription as malformed.
				if (!call.Accepted.Task.IsCompletedSuccessfully || !call.Accepted.Task.Result || call.Result.Task.IsCompleted)
				{
					throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
				}

				call.Transfer ??= new ServiceBodyTransfer(chunk.TransferId, new MemoryStream());
				await call.Transfer.AppendAsync(chunk, stopping.Token).ConfigureAwait(false);
				break;
			case ResultMessage result:
				CheckBusinessEpoch(result.Epoch);
				byte[]? transferred = null;
				if (result.Payload is { } payload)
				{
					// The identifier of what followed as chunks - attached to the terminal result and nothing else, like
					// the request body's reference. A reply with no chunks keeps the ordinary shape: no payload at all.
					Guid identifier = ServiceBodyTransfer.ReadId(payload);
					// The terminal result must name the same transfer the chunks built and that
					// transfer must be complete, or the reply is refused.
					if (call.Transfer?.TransferId != identifier || !call.Transfer.Complete)
					{
						throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
					}

					transferred = ((MemoryStream)call.Transfer.Body).ToArray();
				}
				else if (call.Transfer is not null)
				{
					throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
				}

				// A result may arrive without an Accepted, for a call refused outright; completing
				// Accepted with false lets the caller skip the body and read this result.
				call.Accepted.TrySetResult(false);
				if (!call.Result.TrySetResult(new ServiceCallResult(result.Status, result.Revision, transferred, result.Error)))
				{
					throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
				}

				break;
		}
	}

	private void CheckBusinessEpoch(Guid epoch)
	{
		if (epoch != Identity.Epoch)
		{
			throw new ServiceProtocolException(ServiceErrorCode.IncompatibleEpoch);
		}
	}

	private static ServiceCallResult UnknownResult() => new(ServiceResultStatus.Unavailable, null, null,
			new ServiceError(ServiceErrorCode.Unavailable, Guid.NewGuid(), null));

	/// <summary>A call the service made back, while it is running. A callback is arbitrary work, so it gets its own task
	/// rather than the one reading frames; dispose the subscription and it is told to stop, as everything else is.</summary>
	private sealed class RunningCallback(CancellationTokenSource cancellation) : IDisposable
	{
		public Task Completion { get; set; } = Task.CompletedTask;
		public CancellationToken Token { get; } = cancellation.Token;

		public void Cancel()
		{
			// A callback that has already ended may have disposed its source.
			try
			{
				cancellation.Cancel();
			}
			catch (ObjectDisposedException)
			{
			}
		}

		public void Dispose() => cancellation.Dispose();
	}

	/// <summary>What a call spends past its own frames - waiting for the write order - shared across its sends.</summary>
	private sealed class CallWaits
	{
		private long ticks;

		public void Add(TimeSpan waited) => Interlocked.Add(ref ticks, waited.Ticks);
		public TimeSpan Total => TimeSpan.FromTicks(Interlocked.Read(in ticks));
	}

	private sealed class PendingCall
	{
		public ServiceBodyTransfer? Transfer { get; set; }
		public TaskCompletionSource<bool> Accepted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

		public TaskCompletionSource<ServiceCallResult> Result { get; } =
				new(TaskCreationOptions.RunContinuationsAsynchronously);

		public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
	}
}
