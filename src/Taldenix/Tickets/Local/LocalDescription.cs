/*
 * Converts a ticket's sections to one plain-text description and back. Write drops carriage
 * returns, puts "# " before headings and separates sections with a blank line. Read starts a new
 * section at each line beginning "# ", so a body line of that form comes back as a heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Tickets.Local;

internal static class LocalDescription
{
    private const string HeadingPrefix = "# ";
    public static string Write(IReadOnlyList<TicketSection> sections)
    {
        var parts = new List<string>();
        foreach (var section in sections)
        {
            var text = section.Text.Replace("\r", "", StringComparison.Ordinal).Trim('\n');
            if (section.Heading is null) { if (text.Length > 0) parts.Add(text); continue; }
            var heading = HeadingPrefix + section.Heading.Trim();
            parts.Add(text.Length == 0 ? heading : heading + "\n" + text);
        }
        return string.Join("\n\n", parts);
    }

    public static IReadOnlyList<TicketSection> Read(string description)
    {
        var sections = new List<TicketSection>();
        string? heading = null; var lines = new List<string>();
        void Flush()
        {
            var text = string.Join('\n', lines).Trim('\n');
            // For example, "a\n\n# B" reads as (null, "a") then ("B", ""). A headed section is
            // kept even when it is empty, but a headless one is kept only when it has text.
            if (heading is not null || text.Length > 0) sections.Add(new(heading, text));
        }
        foreach (var line in description.Split('\n'))
            if (line.StartsWith(HeadingPrefix, StringComparison.Ordinal))
            { Flush(); heading = line[HeadingPrefix.Length..].Trim(); lines.Clear(); }
            else lines.Add(line);
        Flush();
        return sections;
    }
}
