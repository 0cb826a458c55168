using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.Infrastructure.Settings;

/// <summary>
/// Edits one item of a JSON object in a file, splicing only the item's own bytes.
/// </summary>
/// <remarks>
/// <para>
/// The plugin settings file is the user's file, and its comments, blank lines, key order and the
/// rest of its content must survive a Save that changed one key: the caller serializes a
/// document, and a whole-file rewrite would reorder and restyle it to match.
/// </para>
/// <para>
/// The item is addressed by a pointer: the object chain that locates the object the item lives
/// in, and the item's key there, <c>/api/endpoints/runtime</c>. The chain is followed through
/// exactly one member per step; a chain that does not resolve to an object adds the missing
/// ones, each a file holds before its object is written.
/// </para>
/// <para>
/// The item's value is spliced in place: its bytes are replaced and nothing else moves. The
/// item is added after the last of the object's own members, with the new member written the
/// same way the object's other members are, and a member added to a compact object stays
/// compact. The item is taken out by cutting its member and the comma that joined it to its
/// neighbour.
/// </para>
/// <para>
/// The file is verified before it is written: it must parse, and comparing the before and after
/// trees with the item's slot erased must find nothing changed, else the call throws and
/// nothing is written. A missing file is created with the object chain and the item.
/// </para>
/// </remarks>
internal static class JsonMemberEditor
{
    /// <summary>The indentation of one level where the file gives the editor none.</summary>
    private const string FallbackIndent = "  ";

    /// <summary>
    /// The options the verification reads a file with: the editor's own loose reading, so a file parses the way the engine reads it.
    /// </summary>
    internal static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>The UTF-8 byte-order mark a file may start with, and that the edit keeps where the file has one.</summary>
    private static readonly byte[] ByteOrderMark = [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// Edits one item of the file's JSON, returning the file's new bytes, or the same reference
    /// when there is no item to remove.
    /// </summary>
    /// <param name="file">The file's current bytes, or <c>null</c> when the file does not exist.</param>
    /// <param name="pointer">The object chain holding the item: the root object is not named by it.</param>
    /// <param name="itemKey">The item's key in the object its pointer names.</param>
    /// <param name="item">The item's new content, or <c>null</c> to remove the item.</param>
    internal static byte[] Edit(byte[]? file, IReadOnlyList<string> pointer, string itemKey, JsonElement? item)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        ArgumentNullException.ThrowIfNull(itemKey);

        if (file is null)
        {
            // A missing file is created with the object chain and the item, and nothing to
            // remove in it yet.
            return item is { } created ? NewFile(pointer, itemKey, created) : [];
        }

        bool hasBom = file.AsSpan().StartsWith(ByteOrderMark);
        byte[] text = hasBom ? file[ByteOrderMark.Length..] : file;

        // The deepest pointer step that is an object in the document, and the objects the
        // steps land in: the edit works on the deepest of them.
        Layout layout = Scan(text, pointer);
        Format format = Format.Detect(text, layout);
        bool existing = layout.Depth == pointer.Count;
        byte[] edited;
        if (existing)
        {
            // The object the item lives in, and the item's member among its own.
            ObjectSpan target = layout.Objects[^1];
            List<MemberSpan> members = target.Members.FindAll(member => member.Name == itemKey);
            if (members.Count > 1)
            {
                throw new InvalidDataException($"The file holds the item '{itemKey}' more than once.");
            }

            if (members.Count == 1)
            {
                edited = item is { } replaced
                    ? Replace(text, target, members[0], replaced, format)
                    : Remove(text, target, members[0]);
            }
            else if (item is { } added)
            {
                edited = Add(text, target, itemKey, JsonNode.Parse(added.GetRawText())!, format);
            }
            else
            {
                // The item is nothing now and was nothing before: nothing to edit.
                return file;
            }
        }
        else if (item is { } whole)
        {
            // No document yet, or none down the pointer's chain: the chain and the item go in.
            JsonObject tree = new() { [itemKey] = JsonNode.Parse(whole.GetRawText()) };
            // Wraps the tree in one object per step the document lacks, innermost first, stopping
            // below the step at layout.Depth + 1. With a pointer of three steps and a layout depth
            // of 0, levels 2 and 1 are wrapped here, and step 0 is the member name Add writes.
            for (int level = pointer.Count - 1; level > layout.Depth; level--)
            {
                tree = new JsonObject { [pointer[level]] = tree };
            }

            // The deepest object the scan reached; the new chain hangs off it under the first step
            // it lacks.
            ObjectSpan target = layout.Objects[^1];

            // A step the object holds more than once cannot be told apart, so the chain is not
            // added next to it.
            if (target.Members.Count(member => member.Name == pointer[layout.Depth]) > 1)
            {
                throw new InvalidDataException(
                    $"The file holds '{pointer[layout.Depth]}' more than once.");
            }

            // The key written here is the pointer's first missing step, not the item's key: the
            // tree already holds every step below it and the item at the bottom.
            edited = Add(text, target, pointer[layout.Depth], tree, format);
        }
        else
        {
            // Nothing down the pointer's chain to remove from: the item is nothing, as it was.
            return file;
        }

        // The mark is stripped before scanning so the reader's offsets point into the text alone,
        // and put back only on the returned bytes; Check compares the unmarked text.
        byte[] written = hasBom
            ? [.. ByteOrderMark, .. edited]
            : edited;

        // Verification runs after the bytes are built but before they are returned, so a throw
        // here means the caller receives nothing to write.
        Check(text, edited, pointer, itemKey, item);
        return written;
    }

    /// <summary>Navigates the pointer through a JSON tree to the object it names, or <c>null</c> when the tree does not reach it.</summary>
    /// <remarks>
    /// The steps name object members, and the node reached must be an object too; a node on the
    /// way that is not an object fails the walk, because a path the document does not hold an
    /// object down cannot locate the item.
    /// </remarks>
    internal static JsonElement? Find(JsonElement root, IReadOnlyList<string> pointer)
    {
        JsonElement element = root;
        for (int step = 0; ; step++)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(
                    $"The node at /{string.Join('/', pointer.Take(step))} is not a JSON object.");
            }

            if (step == pointer.Count)
            {
                return element;
            }

            if (!element.TryGetProperty(pointer[step], out element))
            {
                return null;
            }
        }
    }

    /// <summary>Creates the file's bytes: the object chain down to the item, in the engine's own style.</summary>
    private static byte[] NewFile(IReadOnlyList<string> pointer, string itemKey, JsonElement item)
    {
        JsonObject tree = new() { [itemKey] = JsonNode.Parse(item.GetRawText()) };
        for (int step = pointer.Count - 1; step >= 0; step--)
        {
            tree = new JsonObject { [pointer[step]] = tree };
        }

        Format format = new(NewLine: "\n", Indent: FallbackIndent);
        return Encoding.UTF8.GetBytes(format.Serialize(tree, lineIndent: "") + "\n");
    }

    /// <summary>Writes the item over its member, the edited value alone respaced where it grew or shrank.</summary>
    private static byte[] Replace(
        byte[] text,
        ObjectSpan target,
        MemberSpan member,
        JsonElement item,
        Format format)
    {
        // A compact object's value is written on one line; otherwise the value's lines continue
        // at the member's own indentation.
        string serialized = target.Compact(format)
            ? format.Serialize(JsonNode.Parse(item.GetRawText())!, lineIndent: null)
            : format.Serialize(JsonNode.Parse(item.GetRawText())!, LineIndent(text, member.NameStart));

        return Splice(text, (member.ValueStart, member.ValueEnd, serialized));
    }

    /// <summary>Cuts the member and the comma that joined it to its neighbour, and the line a whole-line member stood on.</summary>
    private static byte[] Remove(byte[] text, ObjectSpan target, MemberSpan member)
    {
        int start = member.NameStart;
        int end = member.ValueEnd;

        // A member that stands on its own line takes the line with it.
        int lineStart = LineStart(text, start);
        // The member counts as standing on its own line only when the bytes before it on that line
        // are spaces or tabs. A member that shares a line keeps the line and loses only its own
        // bytes.
        bool wholeLine = IsBlank(text, lineStart, start);

        // The comma that joined this member to the next is cut with it; for the last member the
        // comma before it is, so the object stays well-formed.
        int after = NextSignificant(text, end);
        List<(int Start, int End, string Replacement)> cuts = [];
        if (after < text.Length && text[after] == ',')
        {
            // The trailing comma goes together with the member, so "a": 1, "b": 2 with "a" removed
            // leaves "b": 2 and no stray comma.
            end = after + 1;
        }
        else
        {
            // With no comma after it, the member is the last one, so the comma after its previous
            // sibling is cut instead. This is a second, separate cut, and Splice orders the two by
            // offset.
            int position = target.Members.IndexOf(member);
            if (position > 0)
            {
                int separator = NextSignificant(text, target.Members[position - 1].ValueEnd);
                if (separator < text.Length && text[separator] == ',')
                {
                    cuts.Add((separator, separator + 1, ""));
                }
            }
        }

        if (wholeLine)
        {
            // The member's rest of the line and the line's ending go too, so the lines close up.
            int lineEnd = end;
            while (lineEnd < text.Length && text[lineEnd] is (byte)' ' or (byte)'\t')
            {
                lineEnd++;
            }

            if (lineEnd < text.Length && text[lineEnd] == '\r' && lineEnd + 1 < text.Length && text[lineEnd + 1] == '\n')
            {
                lineEnd += 2;
            }
            else if (lineEnd < text.Length && text[lineEnd] == '\n')
            {
                lineEnd++;
            }
            else
            {
                // No line ending right after the member: the line keeps its own.
                lineEnd = -1;
            }

            if (lineEnd >= 0)
            {
                start = lineStart;
                end = lineEnd;
            }
        }

        cuts.Add((start, end, ""));
        return Splice(text, [.. cuts]);
    }

    /// <summary>Writes a member onto the object: after its last member, matching the layout the object already has.</summary>
    private static byte[] Add(
        byte[] text,
        ObjectSpan target,
        string name,
        JsonNode value,
        Format format)
    {
        string key = JsonSerializer.Serialize(name, Format.KeyOptions);

        // An empty object: the member goes between the braces, in the object's own layout; an
        // object holding only comments keeps them, and the member goes before its closing brace.
        if (target.Members.Count == 0)
        {
            // The new member's indentation is one level deeper than the line that opens the
            // object. With an opening line indented by four spaces and a two-space level, the
            // member gets six spaces and the closing brace four.
            string closeIndent = LineIndent(text, target.Open);
            string memberIndent = closeIndent + format.Indent;
            string member = key + ": " + format.Serialize(value, memberIndent);
            string content = format.NewLine + memberIndent + member + format.NewLine + closeIndent;
            // When only whitespace lies between the braces, the whole gap is replaced. When
            // comments lie there, they stay and the member is inserted before the closing brace.
            return IsWhitespace(text, target.Open + 1, target.Close)
                ? Splice(text, (target.Open + 1, target.Close, content))
                : Splice(text, (target.Close, target.Close, content));
        }

        // An object that reads alongside its braces keeps the new member alongside them too.
        MemberSpan last = target.Members[^1];
        if (target.Compact(format))
        {
            string added = key + ": " + format.Serialize(value, lineIndent: null);
            int separator = NextSignificant(text, last.ValueEnd);
            // A trailing comma already present after the last member is kept and the new member
            // follows it with a comma of its own, so {"a": 1,} becomes {"a": 1, "b": 2,}.
            return separator < text.Length && text[separator] == ','
                ? Splice(text, (separator + 1, separator + 1, " " + added + ","))
                : Splice(text, (last.ValueEnd, last.ValueEnd, ", " + added));
        }

        // An object whose members read one per line keeps that layout: the member arrives on its
        // own line, after its siblings' own indentation, and a value that spans lines is
        // serialized to respace against that indentation.
        string indent = LineIndent(text, target.Members[0].NameStart);
        string newMember = key + ": " + format.Serialize(value, indent);

        int trailing = NextSignificant(text, last.ValueEnd);
        if (trailing < text.Length && text[trailing] == ',')
        {
            // The object already ends its member list with a comma of its own, so the member
            // goes on a line of its own after that comma, with a comma of its own.
            int held = LineEndAfter(text, trailing + 1);
            return Splice(text, (held, held, format.NewLine + indent + newMember + ","));
        }

        // The comma the last member needs goes on the end of its own line, and the new member on
        // a line of its own after it.
        int position = LineEndAfter(text, last.ValueEnd);

        return Splice(
            text,
            (last.ValueEnd, last.ValueEnd, ","),
            (position, position, format.NewLine + indent + newMember));
    }

    /// <summary>
    /// Parses the file the edit wrote and compares it with the one it replaced - with the item
    /// erased from both - throwing when the rest of the document differs.
    /// </summary>
    private static void Check(
        byte[] before, byte[] after, IReadOnlyList<string> pointer, string itemKey, JsonElement? item)
    {
        JsonNode? beforeTree;
        JsonNode? afterTree;
        try
        {
            beforeTree = JsonNode.Parse(before, nodeOptions: null, ReadOptions);
            afterTree = JsonNode.Parse(after, nodeOptions: null, ReadOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The edited file does not parse, so it was not written.", exception);
        }

        // The item's slot in the edited tree: the object its pointer walks to (absent steps are
        // absent), and the item's key there. The item must read back as asked.
        JsonObject? afterObject = Walk(afterTree, pointer, create: false);
        // An item whose value is JSON null is present but reads back as a null node, which is why
        // ContainsKey is checked apart from the value.
        JsonNode? afterItem = afterObject is not null && afterObject.TryGetPropertyValue(itemKey, out JsonNode? found) ? found : null;
        bool itemWritten = item is { } expected
            ? afterObject is not null
                && afterObject.ContainsKey(itemKey)
                && JsonNode.DeepEquals(afterItem, JsonNode.Parse(expected.GetRawText()))
            : afterObject is null || !afterObject.ContainsKey(itemKey);

        // Both trees get any missing steps created before the item is erased. The before tree may
        // lack a chain that the edit added, and the empty objects on both sides then compare
        // equal.
        Walk(beforeTree, pointer, create: true)!.Remove(itemKey);
        Walk(afterTree, pointer, create: true)!.Remove(itemKey);

        // Comments and whitespace are skipped on reading, so this comparison covers only content;
        // a change to layout outside the item is not detected here.
        if (!itemWritten || !JsonNode.DeepEquals(beforeTree, afterTree))
        {
            throw new InvalidDataException(
                "The edited file differs from the original outside the changed item, so it was not written.");
        }
    }

    /// <summary>
    /// Navigates the pointer, yielding the object it names - or, when <paramref name="create"/>,
    /// creating the objects the path does not hold, as <see cref="NewFile"/> writes them - in a
    /// mutable tree.
    /// </summary>
    private static JsonObject? Walk(JsonNode? root, IReadOnlyList<string> pointer, bool create)
    {
        JsonObject current = root as JsonObject ?? throw new InvalidDataException("The file is not a JSON object.");
        foreach (string name in pointer)
        {
            if (!current.TryGetPropertyValue(name, out JsonNode? value))
            {
                if (!create)
                {
                    return null;
                }

                value = new JsonObject();
                current[name] = value;
            }

            // an object-valued member still ahead of the deepest step being an object is the
            // walk's business: an array, however, would swallow the later steps as indices
            current = value as JsonObject ?? throw new InvalidDataException("A node on the pointer's path is not a JSON object.");
        }

        return current;
    }

    /// <summary>Walks the file's own layout: which objects the pointer's steps land in, and each object's own members and spans.</summary>
    private static Layout Scan(byte[] text, IReadOnlyList<string> pointer)
    {
        Utf8JsonReader reader = new(text, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        List<ObjectSpan> objects = [];
        Stack<Frame> open = new();
        string? key = null;
        int keyStart = 0;

        try
        {
            while (reader.Read())
            {
                int start = checked((int)reader.TokenStartIndex);
                Frame? parent = open.Count == 0 ? null : open.Peek();
                switch (reader.TokenType)
                {
                    case JsonTokenType.PropertyName:
                        key = reader.GetString();
                        keyStart = start;
                        break;

                    default:
                        // Which pointer step this value sits at. A value directly in the root is
                        // at step 0, one under a tracked object whose key matches that object's
                        // next step is one deeper, and anything else is -1 and untracked. For
                        // example, with pointer api/endpoints, the value of "api" in the root gets
                        // 1 and the value of "endpoints" inside it gets 2.
                        int inside = parent is null
                            ? 0
                            : parent.Span is { } holding && holding.Depth < pointer.Count && key == pointer[holding.Depth]
                                ? holding.Depth + 1
                                : -1;
                        // Members are recorded only for tracked objects; values inside untracked
                        // objects or arrays have no span to land in, and an array element has no
                        // key.
                        MemberSpan? held = parent?.Span is not null && key is not null
                            ? new MemberSpan(key, keyStart, valueStart: start)
                            : null;
                        if (held is not null)
                        {
                            // The member is recorded when its value starts; ValueEnd is filled in
                            // later, here for a scalar and at the matching end token for a
                            // container.
                            parent!.Span!.Members.Add(held);
                        }

                        if (parent is null && reader.TokenType is not JsonTokenType.StartObject)
                        {
                            // The file's root is not an object, so no pointer step can hold anything
                            throw new InvalidDataException("The file is not a JSON object.");
                        }

                        // A step the pointer names that holds an array or a scalar can't hold the
                        // item, so the scan stops rather than adding a duplicate key beside it.
                        if (inside >= 0 && reader.TokenType is not JsonTokenType.StartObject)
                        {
                            // An array or any other value a step named is not a place to hold a member
                            throw new InvalidDataException(
                                $"The node at /{string.Join('/', pointer.Take(inside))} is not a JSON object.");
                        }

                        if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                        {
                            // Arrays and untracked objects still push a frame, so every end token
                            // pops the frame its start pushed.
                            ObjectSpan? span = inside >= 0 ? new ObjectSpan(inside, open: start) : null;
                            if (span is not null)
                            {
                                objects.Add(span);
                            }

                            open.Push(new Frame(span, held));
                        }
                        else if (held is not null)
                        {
                            // BytesConsumed is the offset just after the token just read, so for a
                            // scalar it marks the end of the value; a string's closing quote is
                            // included.
                            held.ValueEnd = checked((int)reader.BytesConsumed);
                        }

                        key = null;
                        break;

                    // This case is reached even though it follows the default case, because C#
                    // matches by pattern and not by order.
                    case JsonTokenType.EndObject or JsonTokenType.EndArray:
                        Frame closed = open.Pop();
                        if (closed.Span is not null)
                        {
                            closed.Span.Close = start;
                        }

                        if (closed.Member is not null)
                        {
                            // For a container value the end is the offset just past its closing
                            // bracket.
                            closed.Member.ValueEnd = checked((int)reader.BytesConsumed);
                        }

                        break;
                }
            }
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The file is not valid JSON: " + exception.Message, exception);
        }

        // Outermost first: the pointer's steps land on the objects in that order.
        objects.Sort((left, right) => left.Depth.CompareTo(right.Depth));
        List<ObjectSpan> chain = [];
        foreach (ObjectSpan span in objects)
        {
            if (span.Depth == chain.Count)
            {
                chain.Add(span);
            }
        }

        // The root is always the first entry, so Depth is 0 or more and counts the pointer steps
        // the document holds as objects.
        return new Layout(Depth: chain.Count - 1, chain);
    }

    /// <summary>Splices the edits in, in the order of their offsets, copying the text between them.</summary>
    private static byte[] Splice(byte[] text, params (int Start, int End, string Replacement)[] edits)
    {
        using MemoryStream output = new(text.Length + 256);
        int copied = 0;
        // The edits must not overlap. Each one copies the text from the last edit's end up to its
        // own start, so an edit that started before the previous end would give a negative count.
        foreach ((int start, int end, string replacement) in edits.OrderBy(edit => edit.Start))
        {
            output.Write(text, copied, start - copied);
            byte[] bytes = Encoding.UTF8.GetBytes(replacement);
            output.Write(bytes, 0, bytes.Length);
            // An insertion has Start equal to End, so it copies nothing past itself and drops no
            // bytes.
            copied = end;
        }

        output.Write(text, copied, text.Length - copied);
        return output.ToArray();
    }

    /// <summary>Steps past whitespace and comments to the next member of the document.</summary>
    private static int NextSignificant(byte[] text, int index)
    {
        while (index < text.Length)
        {
            byte next = text[index];
            if (next is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
            {
                index++;
            }
            else if (next == '/' && index + 1 < text.Length && text[index + 1] == '/')
            {
                while (index < text.Length && text[index] != '\n')
                {
                    index++;
                }
            }
            else if (next == '/' && index + 1 < text.Length && text[index + 1] == '*')
            {
                // An unterminated block comment runs to the end of the text, which is returned as
                // the next significant position.
                int end = text.AsSpan(index + 2).IndexOf("*/"u8);
                index = end < 0 ? text.Length : index + 2 + end + 2;
            }
            else
            {
                return index;
            }
        }

        return index;
    }

    /// <summary>Where the line the index lies on ends, past the spaces and comments on it; the index itself when anything else follows it.</summary>
    private static int LineEndAfter(byte[] text, int index)
    {
        int position = index;
        while (position < text.Length)
        {
            byte next = text[position];
            if (next is (byte)'\n' or (byte)'\r')
            {
                return position;
            }

            if (next is (byte)' ' or (byte)'\t')
            {
                position++;
                continue;
            }

            // A line comment reaches to the line's end, so the line's ending is still ahead of it.
            if (next == '/' && position + 1 < text.Length && text[position + 1] == '/')
            {
                while (position < text.Length && text[position] is not (byte)'\n' and not (byte)'\r')
                {
                    position++;
                }

                return position;
            }

            // A block comment all on the one line is stepped past, so the ending sits behind it.
            // A block comment that reaches a later line is left where it stands: the comma's ending
            // would land inside it, and a comma before a later member would not separate it.
            if (next == '/' && position + 1 < text.Length && text[position + 1] == '*')
            {
                int end = text.AsSpan(position + 2).IndexOf("*/"u8);
                if (end < 0 || text.AsSpan(position, end + 4).IndexOfAny((byte)'\n', (byte)'\r') >= 0)
                {
                    return index;
                }

                position += end + 4;
                continue;
            }

            // Any other byte takes the member off its own line: the comma belongs right there.
            return index;
        }

        return position;
    }

    /// <summary>The start of the line the index lies on, behind its ending.</summary>
    private static int LineStart(byte[] text, int index)
    {
        int position = index;
        // The search goes back to the byte after a '\n', so with CRLF endings the '\r' stays on
        // the line before and isn't counted as indentation.
        while (position > 0 && text[position - 1] != '\n')
        {
            position--;
        }

        return position;
    }

    /// <summary>The indentation the line the index lies on starts with.</summary>
    private static string LineIndent(byte[] text, int index)
    {
        int start = LineStart(text, index);
        int end = start;
        while (end < text.Length && text[end] is (byte)' ' or (byte)'\t')
        {
            end++;
        }

        return Encoding.UTF8.GetString(text, start, end - start);
    }

    /// <summary>Whether the bytes between the positions hold nothing but the line's own spacing.</summary>
    private static bool IsBlank(byte[] text, int start, int end)
    {
        for (int position = start; position < end; position++)
        {
            if (text[position] is not ((byte)' ' or (byte)'\t'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether the bytes between the positions are nothing but whitespace.</summary>
    private static bool IsWhitespace(byte[] text, int start, int end)
    {
        for (int position = start; position < end; position++)
        {
            byte next = text[position];
            if (next is not ((byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The shape of a JSON object the walk keeps open: its span, and the member the open parent holds it under.</summary>
    private sealed record Frame(ObjectSpan? Span, MemberSpan? Member);

    /// <summary>Where the pointer's steps land in the document, and every object that held one, outermost first.</summary>
    private sealed record Layout(int Depth, List<ObjectSpan> Objects);

    /// <summary>One JSON object in the file: the offsets of its '{' and '}', and the members directly in it.</summary>
    private sealed class ObjectSpan(int depth, int open)
    {
        internal int Depth { get; } = depth;

        internal int Open { get; } = open;

        internal int Close { get; set; }

        internal List<MemberSpan> Members { get; } = [];

        internal bool Compact(Format format) =>
            Members.Count > 0 && !format.StartsLine(Members[0].NameStart);
    }

    /// <summary>One member of an object: its name and where it starts, and the value's offsets up to where the read ended.</summary>
    private sealed class MemberSpan(string name, int nameStart, int valueStart)
    {
        internal string Name { get; } = name;

        internal int NameStart { get; } = nameStart;

        internal int ValueStart { get; } = valueStart;

        internal int ValueEnd { get; set; }
    }

    /// <summary>The file's own layout: its newline, and the indentation one level adds.</summary>
    private sealed record Format(string NewLine, string Indent)
    {
        /// <summary>The JavaScript string escaping the engine writes with, so the content stays in its style.</summary>
        internal static readonly JavaScriptEncoder Escaping = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

        /// <summary>The options a member's name is encoded with, under the file's escaping.</summary>
        internal static readonly JsonSerializerOptions KeyOptions = new() { Encoder = Escaping };

        /// <summary>The file, for the layout checks.</summary>
        private byte[] text = [];

        /// <summary>Reads the file's line endings and indentation into the layout to write to.</summary>
        internal static Format Detect(byte[] text, Layout layout)
        {
            // A single CRLF anywhere makes the whole edit use CRLF; a file with mixed endings gets
            // CRLF on its new lines.
            string newLine = text.AsSpan().IndexOf("\r\n"u8) >= 0 ? "\r\n" : "\n";

            // The deepest object the pointer reached: its first member's line's indent against
            // its own means the level the document indents by.
            string? levelIndent = null;
            ObjectSpan reached = layout.Objects[^1];
            if (reached.Members.Count > 0)
            {
                string memberIndent = LineIndent(text, reached.Members[0].NameStart);
                string closeIndent = LineIndent(text, reached.Open);
                // The level indent is the extra indentation of the first member beyond that of the
                // line opening the object. With an opening line indented by two spaces and a
                // member indented by six, the level is four spaces. This applies only when the
                // member begins its own line and its indentation extends the opener's.
                if (IsBlank(text, LineStart(text, reached.Members[0].NameStart), reached.Members[0].NameStart)
                    && memberIndent.Length > closeIndent.Length
                    && memberIndent.StartsWith(closeIndent, StringComparison.Ordinal))
                {
                    levelIndent = memberIndent[closeIndent.Length..];
                }
            }

            // Otherwise the first indented line's indentation is taken as one level's.
            levelIndent ??= FirstIndent(text) ?? FallbackIndent;

            return new Format(newLine, levelIndent) { text = text };
        }

        /// <summary>Whether the bytes before the index are nothing but the indentation of the nesting level the line starts.</summary>
        internal bool StartsLine(int index) => IsBlank(text, LineStart(text, index), index);

        /// <summary>
        /// Serializes the value in the file's own style: each nested line indented by the
        /// value's own indentation, at the file's indent size and with its newline.
        /// </summary>
        /// <param name="lineIndent">
        /// The indentation the value's own lines extend, or <c>null</c> when the value reads
        /// alongside the line it continues on.
        /// </param>
        internal string Serialize(JsonNode value, string? lineIndent)
        {
            // The file's level indent decides the writer's: tabs or spaces at its width, else
            // the fallback's width.
            bool tabs = Indent.Length > 0 && Indent.All(character => character == '\t');
            bool spaces = Indent.Length > 0 && Indent.All(character => character == ' ');
            JsonWriterOptions options = new()
            {
                Encoder = Escaping,
                Indented = lineIndent is not null,
                IndentCharacter = tabs ? '\t' : ' ',
                IndentSize = tabs || spaces ? Math.Min(Indent.Length, 127) : FallbackIndent.Length,
                NewLine = NewLine,
            };

            using MemoryStream memory = new();
            using (Utf8JsonWriter writer = new(memory, options))
            {
                if (value is null)
                {
                    writer.WriteNullValue();
                }
                else
                {
                    value.WriteTo(writer);
                }
            }

            string serialized = Encoding.UTF8.GetString(memory.ToArray());

            // The value's lines continue at the given indentation, on the file's line endings.
            return lineIndent is null
                ? serialized
                : serialized.Replace(NewLine, NewLine + lineIndent, StringComparison.Ordinal);
        }

        /// <summary>The indentation of the first indented line that is not blank: one level's.</summary>
        private static string? FirstIndent(byte[] text)
        {
            for (int index = 0; index < text.Length; index++)
            {
                if (index != 0 && text[index - 1] != '\n')
                {
                    continue;
                }

                // A line that is not blank decides the level: blank lines between the members
                // also begin lines - their own run, which would mistake a nested line's larger
                // indentation for a sibling's.
                int end = index;
                while (end < text.Length && text[end] is (byte)' ' or (byte)'\t')
                {
                    end++;
                }

                // A line holding only spaces or tabs is skipped, so a blank line inside an
                // indented block can't set the level.
                if (end > index && end < text.Length && text[end] is not ((byte)'\n' or (byte)'\r'))
                {
                    return Encoding.UTF8.GetString(text, index, end - index);
                }
            }

            return null;
        }
    }
}
