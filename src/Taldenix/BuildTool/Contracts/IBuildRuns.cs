/*
 * Declares build-run operations for listing actions and runs, starting, reading, cancelling and
 * subscribing to changes. Run reads, cancels and run listing are scoped by ConversationOwner,
 * while action listing and starting take a session id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;
namespace Taldenix.BuildTool.Contracts;
public interface IBuildRuns{Task<BuildActionList> ListActionsAsync(Guid sessionId,
  string workspace,CancellationToken cancellationToken);
Task<BuildRunList> ListRunsAsync(ConversationOwner owner,int start,
  CancellationToken cancellationToken);
Task<Guid> StartAsync(Guid sessionId,BuildStart start,
  CancellationToken cancellationToken);
Task<BuildRunPage> ReadAsync(ConversationOwner owner,Guid runId,string section,
  int start,CancellationToken cancellationToken);
Task<BuildCancelView> CancelAsync(ConversationOwner owner,Guid runId,
  CancellationToken cancellationToken);
/// <summary>
/// The caller owns the returned IAsyncDisposable handle.
/// </summary>
ValueTask<IAsyncDisposable> SubscribeAsync(
  Func<CancellationToken,ValueTask> changed,CancellationToken cancellationToken);
}
