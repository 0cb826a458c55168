/*
 * Builds a TranscriptPane whose callbacks do nothing, except the remove action, which records the
 * prompt id it is given, and shows the pane in a window. The list is shown twice: first
 * mid-answer, with the prompt, the partial text "It is" and a queued prompt; then with the
 * finished assistant message that carries the same response id. The test checks that the streamed
 * text gives way to the message and that the queued prompt's Remove button hands its id to the
 * remove action.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Transcript;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class TranscriptTests
{
    // Markdown drawn as its plain source, so the test reads what the row shows.
    private sealed class PlainMarkdown(string text) : ITranscriptMarkdown
    {
        private readonly TextBlock block = new() { Text = text };
        public Control View => block;
        public string Text { get => block.Text ?? ""; set => block.Text = value; }
        public bool Streaming { get; set; }
        public void Dispose() { }
    }

    /// <summary>
    /// Only visible text blocks count, so text that stays in the visual tree but is hidden does not
    /// satisfy the asserts.
    /// </summary>
    private static string[] Shown(Control root) => root.GetVisualDescendants().OfType<TextBlock>()
        .Where(block => block.IsEffectivelyVisible).Select(block => block.Text ?? "").ToArray();

    [Fact]
    public Task The_answer_streams_in_then_stands_as_a_message_and_a_queued_prompt_can_be_removed() => UiSession.Run(() =>
    {
        var removed = new List<Guid>();
        // Markdown is rendered by PlainMarkdown, and the preview image lookup always returns null.
        var context = new TranscriptContext((text, _) => new PlainMarkdown(text), new AttachmentPreviewImages((_, _) => Task.FromResult<(ReadOnlyMemory<byte>, int?, int?)?>(null)),
            null, (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask, _ => Task.CompletedTask);
        var actions = new TranscriptActions(_ => Task.CompletedTask, _ => Task.CompletedTask, id => { removed.Add(id); return Task.CompletedTask; },
            _ => Task.FromResult(new QueueBegin(default, null)), (_, _, _, _) => Task.FromResult(default(QueueSaveStatus)), (_, _) => Task.CompletedTask);
        // The pane starts with an empty anchor at offset 0.
        var pane = new TranscriptPane(Guid.NewGuid(), context, actions, new TranscriptAnchor("", 0), _ => { }, _ => Task.FromResult(false), () => { });
        var window = new Window { Content = pane.View, Width = 800, Height = 600 };
        window.Show();
        var prompt = new TranscriptMessage("user", "What is six times seven?", Guid.NewGuid(), Outputs: [], Previews: []);
        var response = Guid.NewGuid();
        var queued = new TranscriptWaiting(Guid.NewGuid(), "And eight times nine?", []);

        // This call passes the partial text "It is" with the response id, and the queued prompt.
        pane.List.Show([prompt], "", true, 0, "It is", "", response, [queued], new Dictionary<Guid, string>(), true, true);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("What is six times seven?", Shown(window));
        Assert.Contains("It is", Shown(window));
        Assert.Contains("And eight times nine?", Shown(window));

        // ResponseId is the same id that was streaming above, which ties this message to the
        // streamed text it follows.
        var answer = new TranscriptMessage("assistant", "It is 42.", Guid.NewGuid(), ResponseId: response, Outputs: [], Previews: []);
        pane.List.Show([prompt, answer], "", false, 0, "", "", null, [queued], new Dictionary<Guid, string>(), true, true);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("It is 42.", Shown(window));
        // DoesNotContain looks for a block whose whole text is "It is". The answer's block reads
        // "It is 42." and does not match.
        Assert.DoesNotContain("It is", Shown(window));

        var remove = window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Remove"));
        remove.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The id handed to the remove action is the queued prompt's PromptId.
        Assert.Equal([queued.PromptId], removed);
        window.Close();
    });
}
