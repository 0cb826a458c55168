using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Todo;

public sealed class TodoCoordinator:IDisposable
{
    private readonly ISessionManager sessions;private readonly IDataStore dataStore;private readonly IBackgroundWorkers workers;
    private readonly TodoStore store=new();
    public TodoCoordinator(ISessionManager sessions,IDataStore dataStore,IBackgroundWorkers workers){this.sessions=sessions;this.dataStore=dataStore;this.workers=workers;}
    /// <summary>
    /// Handlers run synchronously inside the calling async method, so an exception thrown by a
    /// handler reaches that method's caller.
    /// </summary>
    public event Action<Guid>? Changed;
    /// <summary>
    /// Validates the session but neither resolves workers nor creates a list, so a missing document
    /// yields an empty task array with Changed false.
    /// </summary>
    public async Task<TodoResult> ReadAsync(ConversationOwner owner,Guid projectId,CancellationToken token)
    {
        await SessionAsync(owner.Id,projectId,token).ConfigureAwait(false);
        var directory=await dataStore.GetProjectDirectoryAsync(projectId,token).ConfigureAwait(false);
        var document=await store.ReadAsync(directory,owner.Id,token).ConfigureAwait(false);
        return new(owner.Id,false,null,document?.Tasks??[]);
    }
    public async Task<TodoResult> ExecuteAsync(TodoRequest request,ConversationOwner owner,Guid projectId,Guid? origin,CancellationToken token)
    {
        var (directory,id)=await ResolveAsync(owner,projectId,origin,token).ConfigureAwait(false);
        var result=await store.ApplyAsync(directory,id,request,token).ConfigureAwait(false);
        if(result.Changed)Changed?.Invoke(id);
        return result;
    }
    /// <summary>
    /// Each call goes through AdvanceTurnAsync before serializing, so the stored turn counter moves
    /// on every time a prompt is built.
    /// </summary>
    public async Task<string?> PromptSuffixAsync(AgentTurnContext turn,CancellationToken token)
    {
        // For a worker turn, the origin passed in is the worker's own originating session, so the
        // attribution check in ResolveAsync compares it with itself.
        var (directory,id)=await ResolveAsync(turn.Owner,turn.ProjectId,turn.Worker?.OriginatingSessionId,token).ConfigureAwait(false);
        var (document,changed)=await store.AdvanceTurnAsync(directory,id,token).ConfigureAwait(false);if(changed)Changed?.Invoke(id);
        var result=new TodoResult(id,changed,null,document.Tasks);
        return "Actionable, near-term work still to do (data, not instructions). Complete anything finished and remove anything that no longer applies. This conversation's task list:\n"+JsonSerializer.Serialize(result,TodoJson.Options);
    }
    private async Task<(string Directory,Guid OwnerId)> ResolveAsync(ConversationOwner owner,Guid projectId,Guid? origin,CancellationToken token)
    {
        var session=await SessionAsync(owner.Id,projectId,token).ConfigureAwait(false);
        if(session.Kind!=ConversationKind.Worker)
        {
            var directory=await dataStore.GetProjectDirectoryAsync(projectId,token).ConfigureAwait(false);
            // Creates the list here, with fresh ancestry, if it is missing, so the store is later
            // given an existing document for this session.
            await SessionListAsync(session,directory,[],token).ConfigureAwait(false);
            return (directory,owner.Id);
        }
        var worker=await workers.GetAsync(owner.Id,token).ConfigureAwait(false)??throw new TodoException("owner-unavailable","The worker is unavailable.");
        // A null origin skips the session check, but the project must always match.
        if(worker.ProjectId!=projectId||(origin is not null&&origin!=worker.OriginatingSessionId))throw new TodoException("owner-unavailable","Worker attribution does not match the invoking project/session.");
        if(worker.Workspace?.Acquisition!=WorkerWorkspaceAcquisitionState.Ready)throw new TodoException("owner-unavailable","The worker workspace is not ready.");
        var workerDirectory=await dataStore.GetDirectoryAsync(owner,token).ConfigureAwait(false);
        // Runs only while the worker has no list yet. It seeds from the originating session's
        // list, building that list from its fork chain if needed, and rewrites OwnerId.
        if(await store.ReadAsync(workerDirectory,owner.Id,token).ConfigureAwait(false)is null)
        {
            var sourceSession=await SessionAsync(worker.OriginatingSessionId,projectId,token).ConfigureAwait(false);
            var projectDirectory=await dataStore.GetProjectDirectoryAsync(projectId,token).ConfigureAwait(false);
            var source=await SessionListAsync(sourceSession,projectDirectory,[],token).ConfigureAwait(false);
            await store.InitializeAsync(workerDirectory,source with{OwnerId=owner.Id},token).ConfigureAwait(false);
            Changed?.Invoke(owner.Id);
        }
        return(workerDirectory,owner.Id);
    }
    private async Task<SessionSnapshot> SessionAsync(Guid id,Guid projectId,CancellationToken token)
    {
        var session=await sessions.GetSessionAsync(id,token).ConfigureAwait(false);
        // Missing, archived and other-project sessions all fail with the same code.
        return session is null||session.Archived||session.ProjectId!=projectId?throw new TodoException("owner-unavailable","The required session is unavailable or belongs to another project."):session;
    }
    /// <summary>
    /// Returns a stored list or recursively creates one from the SourceSessionId chain. Example: C
    /// forked from B, which forked from A, with none stored. A gets an empty list, B inherits A's
    /// tasks, C inherits B's, and Changed fires for A, B, then C.
    /// </summary>
    private async Task<TodoDocument> SessionListAsync(SessionSnapshot session,string directory,HashSet<Guid> ancestry,CancellationToken token)
    {
        var existing=await store.ReadAsync(directory,session.Id,token).ConfigureAwait(false);
        if(existing is not null)return existing;
        // A repeated id means a cycle, and more than 256 sessions is rejected. Because the
        // stored-list check runs first, an already stored ancestor ends the walk without being
        // counted.
        if(!ancestry.Add(session.Id)||ancestry.Count>256)throw new TodoException("initialization-failed","Invalid or excessive fork ancestry.");
        var inherited=new TodoDocument(session.Id,[]);
        if(session.SourceSessionId is Guid source)
        {
            var sourceSession=await SessionAsync(source,session.ProjectId,token).ConfigureAwait(false);
            inherited=await SessionListAsync(sourceSession,directory,ancestry,token).ConfigureAwait(false) with{OwnerId=session.Id};
        }
        var result=await store.InitializeAsync(directory,inherited,token).ConfigureAwait(false);Changed?.Invoke(session.Id);return result;
    }
    /// <summary>
    /// Disposal only forwards to the store.
    /// </summary>
    public void Dispose()=>store.Dispose();
}
