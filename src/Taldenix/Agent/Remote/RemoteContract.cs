/*
 * Decides whether this app and a remote Harness can talk, and lists what may cross the wire
 * between them. Serves tests an inclusive range of version numbers, and both refusal methods turn
 * a failed test into one of two sentences, chosen by which side's number is lower. Messages lists
 * every envelope kind, Requests marks which of those are requests, and Bodies maps each kind to
 * its body types. All three use ordinal, case-sensitive string comparison, so kinds must match
 * exactly. In the shown tables every kind in Requests and Bodies also appears in Messages, and
 * every kind in Messages has a Bodies entry.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Remote
{
    /// <summary>
    /// The number this app serves and the oldest one it still answers.
    /// </summary>
    public static class RemoteContract
    {
        /// <summary>This app's own number.</summary>
        public const int Current = 1;

        /// <summary>The oldest number served.</summary>
        public const int OldestServed = 1;

        /// <summary>The refusal's value for when the client end cannot be measured.</summary>
        public const int None = 0;

        /// <summary>
        /// The refusal's sentence when this app is the end to update.
        /// </summary>
        public const string UpdateThisApp = "Update Taldenix on this device to use that Harness.";

        /// <summary>Serves when and only when current covers number and number is at least oldest served.</summary>
        public static bool Serves(int current, int oldestServed, int number)
        {
            // Both bounds are inclusive. With current 3 and oldestServed 2, numbers 2 and 3 are
            // served and 1 and 4 are not. If oldestServed is greater than current, no number
            // passes.
            return number >= oldestServed && number <= current;
        }

        /// <summary>
        /// The refusal the destination speaks when the other end holds it off
        /// (<see cref="Serves"/> with this app's number); null when neither end
        /// refuses it.
        /// </summary>
        public static string? Refusal(int destinationCurrent, int destinationOldestServed)
        {
            // Only the destination's range is tested against this app's Current. If Current is at
            // most the destination's current but still refused, it must be below the destination's
            // oldest served, so this app is the one behind. For example, destination 3 with oldest
            // 2 and Current 1 gives UpdateThisApp. Otherwise Current is above the destination's
            // current, so the Harness is behind. For example, destination 0 with oldest 0 gives
            // the Harness sentence.
            if (!Serves(destinationCurrent, destinationOldestServed, Current))
                return Current <= destinationCurrent
                    ? UpdateThisApp : "Update that Harness to use this here.";
            // This line is reached only when Current lies within the destination's range. This
            // app's own OldestServed is not consulted on this path.
            return null;
        }

        /// <summary>
        /// The refusal a client offers to a host instead of dropping the link in
        /// silence, naming the app to update. Same sentences as <see cref="Refusal"/>.
        /// </summary>
        public static string? RefusalForClient(int clientNumber)
        {
            // This app's own rule, measured rather than assumed.
            return Serves(Current, OldestServed, clientNumber) ? null
                : (clientNumber <= Current ? UpdateThisApp
                    : "Update that Harness to use this here.");
        }

        /// <summary>Every envelope type this <c>Current</c> may put on the wire, and nothing more.</summary>
        public static IReadOnlySet<string> Messages { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            // Projects.
            "projects.list", "projects",
            // Sessions.
            "sessions.list", "sessions",
            // Agents: the Harness's configured roster.
            "workers.list", "workers",
            // A transcript window, and the transfers still moving.
            "transcript.read", "transfer.data", "transfer.read", "transfer.cancel",
            // A screen: its first window, every revision after.
            "session.watch", "session.update",
            // A message, out then back.
            "session.send", "sent",
            // The kill switch.
            "session.stop",
            // The queue.
            "queue.edit", "queue.editing", "queue.saved", "queue.remove",
            // The attachment rules.
            "attachment.rules",
            // A file attachment's bytes.
            "file.begin", "file.chunk", "file.end", "file.read", "file.data",
            // A shared failure envelope.
            "error",
        };

        /// <summary>Every kind that is a request; the rest are replies.</summary>
        public static IReadOnlySet<string> Requests { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            "projects.list", "sessions.list", "workers.list", "transcript.read", "transfer.read",
            "transfer.cancel", "session.watch", "session.send", "session.stop", "queue.edit",
            "queue.remove", "attachment.rules",
            "file.begin", "file.chunk", "file.end", "file.read",
        };

        /// <summary>Every kind's body types: the request's first, then the reply's where a request has its own reply body.</summary>
        public static IReadOnlyDictionary<string, IReadOnlyList<Type>> Bodies { get; } =
            new Dictionary<string, IReadOnlyList<Type>>(StringComparer.Ordinal)
            {
                ["projects.list"] = new[]{typeof(RemoteEmpty)},
                ["projects"] = new[]{typeof(RemoteProjects)},
                ["sessions.list"] = new[]{typeof(RemoteSessionsList)},
                ["sessions"] = new[]{typeof(RemoteSessions)},
                ["workers.list"] = new[]{typeof(RemoteWorkersList)},
                ["workers"] = new[]{typeof(RemoteWorkers)},
                ["transcript.read"] = new[]{typeof(RemoteTranscriptRead), typeof(RemoteTranscript)},
                ["transfer.data"] = new[]{typeof(RemoteTransferData)},
                ["transfer.read"] = new[]{typeof(RemoteTransferRead)},
                ["transfer.cancel"] = new[]{typeof(RemoteTransferCancel)},
                ["session.watch"] = new[]{typeof(RemoteSessionWatch), typeof(RemoteEmpty)},
                ["session.update"] = new[]{typeof(RemoteSessionUpdate)},
                ["session.send"] = new[]{typeof(RemoteSessionSend)},
                ["sent"] = new[]{typeof(RemoteSent)},
                ["session.stop"] = new[]{typeof(RemoteSessionRef), typeof(RemoteSessionStopped)},
                ["queue.edit"] = new[]{typeof(RemoteQueueEdit)},
                ["queue.editing"] = new[]{typeof(RemoteEmpty)},
                ["queue.saved"] = new[]{typeof(RemoteQueueSaved)},
                ["queue.remove"] = new[]{typeof(RemoteQueueRemove), typeof(RemoteEmpty)},
                ["attachment.rules"] = new[]{typeof(RemoteEmpty), typeof(RemoteAttachmentRules)},
                ["file.begin"] = new[]{typeof(RemoteFileBegin), typeof(RemoteEmpty)},
                ["file.chunk"] = new[]{typeof(RemoteFileChunk), typeof(RemoteEmpty)},
                ["file.end"] = new[]{typeof(RemoteFileEnd), typeof(RemoteEmpty)},
                ["file.read"] = new[]{typeof(RemoteFileRead)},
                ["file.data"] = new[]{typeof(RemoteFileData)},
                ["error"] = new[]{typeof(RemoteError)},
            };
    }
}
