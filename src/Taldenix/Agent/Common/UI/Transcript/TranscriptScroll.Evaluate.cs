namespace Taldenix.Agent.Common.UI.Transcript;

public sealed partial class TranscriptScroll {
    // Asks for older rows once reading has reached the start of what is shown: the rows do not
    // fill the pane, the top row is near the first loaded message, or the reader pushed upward
    // at the top and no rows have arrived since.
    private void Evaluate() {
        if (owner is not { } current || list is null || loading is not null) {
            return;
        }

        // Rows that arrived end the push; the next push measures from the new extent.
        if (pushed is { } height && pane.Extent.Height > height + GrowthTolerance) {
            pushed = null;
        }

        // A window already asked about waits for the next one to be shown: either the load
        // brought rows that are still to come, or there was nothing older.
        if (settled is { } done && done.From == window) {
            return;
        }

        if (Short || NearTop || pushed is not null) {
            _ = LoadOlderAsync(current, window);
        }
    }
}
