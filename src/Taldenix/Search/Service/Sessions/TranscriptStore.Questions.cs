using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The question and attention reads of the Memory session store for this entity model: open
/// ask-human questions of a plugin, the sessions they touch, each session's activity and open
/// question, and the conversation messages and questions between sessions (the other versions'
/// handlers stand in TranscriptStore.SessionsAndProjects.cs).
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>The plugin's open questions whose session and project are not archived, oldest first.</summary>
    private static async Task<HumanQuestionList> ReadOpenHumanQuestionsAsync(Call call, PluginArguments args) =>
        new(RowMap.Dtos<HumanQuestionRowDto>(await (
                from question in call.Set<HumanQuestionRow>().AsNoTracking()
                where question.PluginId == args.PluginId && question.State == HumanOpen
                join session in call.Sessions.AsNoTracking() on question.SessionId equals session.Id
                where !session.Archived && call.Projects.Any(project => project.Id == session.ProjectId && !project.Archived)
                orderby question.CreatedTicks, question.Id
                select question)
            .ToListAsync(call.Token).ConfigureAwait(false)));

    /// <summary>Moves the activity of every session with an open question of the plugin, each once; answers those sessions.</summary>
    private static async Task<IdList> TouchHumanQuestionSessionsAsync(Call call, PluginArguments args)
    {
        List<SessionRow> sessions = await call.Sessions
            .Where(session => call.Set<HumanQuestionRow>().Any(row => row.SessionId == session.Id && row.PluginId == args.PluginId && row.State == HumanOpen))
            .ToListAsync(call.Token).ConfigureAwait(false);
        foreach (SessionRow session in sessions)
            session.ActivitySequence = checked(session.ActivitySequence + 1);
        await call.SaveAsync().ConfigureAwait(false);
        return new([.. sessions.Select(session => session.Id)]);
    }

    /// <summary>
    /// Each session's activity and whether it holds an open question of a plugin not hidden: the
    /// one session named, else every session with any activity.
    /// </summary>
    private static async Task<AttentionList> ReadSessionAttentionAsync(Call call, AttentionArguments args)
    {
        string[] hidden = [.. args.HiddenPluginIds];
        IQueryable<SessionRow> sessions = call.Sessions.AsNoTracking();
        sessions = args.SessionId is { } id ? sessions.Where(row => row.Id == id) : sessions.Where(row => row.ActivitySequence > 0);
        return new(await sessions.Select(row => new AttentionDto(row.Id, row.ActivitySequence,
                call.Set<HumanQuestionRow>().Any(question => question.SessionId == row.Id && question.State == HumanOpen && !hidden.Contains(question.PluginId))))
            .ToListAsync(call.Token).ConfigureAwait(false));
    }

    /// <summary>A conversation message of the account's sessions; another's reads as none.</summary>
    private static async Task<MessageResult> ReadConversationMessageAsync(Call call, IdArguments args) =>
        new((await Messages(call).Where(row => row.Id == args.Id).ToListAsync(call.Token).ConfigureAwait(false))
            .Select(RowMap.Dto<ConversationMessageRowDto>).SingleOrDefault()!);

    /// <summary>The earliest deadline of the account's open questions; none, or a zero one, is no deadline.</summary>
    private static async Task<DeadlineResult> ReadConversationQuestionDeadlineAsync(Call call, NoArguments _)
    {
        long? deadline = await Messages(call).Where(row => row.Kind == QuestionKind && row.QuestionState == QuestionOpen)
            .MinAsync(row => row.Deadline, call.Token).ConfigureAwait(false);
        return new(deadline is null or 0 ? null : deadline);
    }

    /// <summary>The questions the session asked or was asked, in the order they were made.</summary>
    private static async Task<MessageList> ReadConversationQuestionsAsync(Call call, OwnerArguments args) =>
        new(RowMap.Dtos<ConversationMessageRowDto>(await Messages(call)
            .Where(row => row.Kind == QuestionKind && (row.SenderId == args.OwnerId || row.RecipientId == args.OwnerId))
            .OrderBy(row => row.Created).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false)));

    /// <summary>The session (its focus and origin) with the questions it asked that still wait.</summary>
    private static async Task<ConversationContextRows> ReadConversationContextAsync(Call call, OwnerArguments args)
    {
        SessionRow session = await call.OwnerAsync(args.OwnerId, "The conversation does not exist.").ConfigureAwait(false);
        return new(RowMap.Dto<SessionRowDto>(session), RowMap.Dtos<ConversationMessageRowDto>(await call.Set<ConversationMessageRow>().AsNoTracking()
            .Where(row => row.SenderId == session.Id && row.QuestionState == QuestionOpen)
            .OrderBy(row => row.Created).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false)));
    }
}
