using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorsaTec.Design.Jsonc;

/// <summary>
/// Changes a <c>.jsonc</c> document while leaving everything else exactly as it was: the
/// comments, the blank lines, the key order, the way an inline array keeps every value on one
/// line, the way an object written over three lines stays written over three lines. Nothing is
/// re-serialized; the bytes of the text around a change are never touched.
/// <para>
/// Every method takes the text of the file as it is and returns the whole new text, so the
/// caller owns the file, writes it back only when it changed, and keeps an undo stack for free:
/// each action is the entire document before and the entire document after.
/// </para>
/// <para>
/// A new value is matched to what is already there before it is written. An object or a list
/// is merged into the one in its place: the members it names are rewritten one at a time, and
/// members that are the same stay as they were written. A new property is written in the
/// layout of the object it goes into: inline into an inline object, on a line of its own into
/// one written over several lines.
/// </para>
/// </summary>
public static class JsoncEdit
{
    /// <summary>A comment-free, control-free document serializes one way and that is it.</summary>
    static readonly JsonSerializerOptions StringOptions = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Sets the value at <paramref name="path"/>, adding it or changing it in place.</summary>
    public static string Set(string text, JPath path, JsonNode? value) =>
        Set(text, path, value, null);

    /// <summary>
    /// Sets the value at <paramref name="path"/>, adding it (and any objects missing above it) or
    /// changing it in place. Changing a node that is there changes only what actually differs
    /// inside it (see <see cref="Same(JsoncDocument, JNode, JsonNode?)"/>), so whatever was there
    /// and is the same stays written exactly as it was — with its comments, its inline layout,
    /// its place in the key order.
    /// <para>
    /// Adding a property while <paramref name="before"/> names one that is already there in the
    /// parent object writes it in front of that one. Without it a property is added after the
    /// last one: inline into an inline object, on a line of its own in one written over several
    /// lines.
    /// </para>
    /// </summary>
    public static string Set(string text, JPath path, JsonNode? value, string? before = null, string? pastField = null)
    {
        var document = JsoncDocument.Parse(text);
        var found = document.Find(path);

        // A missing property that goes past a field goes in front of the one after that field.
        if (found == null && pastField is not null && path.Steps.Count > 0
            && document.Find(path.Parent) is { Kind: JKind.Object } owner
            && owner.Props.FindIndex(p => p.Name == pastField) is var past and >= 0 && past + 1 < owner.Props.Count)
            before = owner.Props[past + 1].Name;

        // The before-name is only used when the property is missing, the parent exists and is an
        // object, and it already holds a property with that name. Otherwise the property is
        // appended after the last one by the code below.
        if (found == null && before is not null && path.Steps.Count > 0
            && path.Last.Name is { } name
            && document.Find(path.Parent) is { Kind: JKind.Object } parent
            && parent.Props.FirstOrDefault(p => p.Name == before) is { } next)
            return AddPropertyBefore(document, parent, name, value?.DeepClone(), next);

        if (found == null)
        {
            // Find the deepest part of the path that exists, and grow from there.
            var depth = path.Steps.Count - 1;

            // This walks back to the longest prefix that exists. Depth 0 is the empty path, the
            // document root, and is never tested. Example: for a.b.c where only a exists, depth
            // ends at 1, so b is added to a.
            while (depth > 0 && document.Find(Prefix(path, depth)) == null)
                depth--;

            var grandparent = document.Find(Prefix(path, depth))
                              ?? throw new InvalidOperationException($"Nothing at {Prefix(path, depth)} to add {path} to");
            // This is the first step that is missing. It has to name a property, because a list
            // element can't be created by name.
            var step = path.Steps[depth];

            if (grandparent.Kind != JKind.Object || step.Name == null)
                throw new InvalidOperationException($"Can't add {path}: {Prefix(path, depth)} is not an object");

            // Build the missing chain of objects from the bottom up.
            JsonNode? added = value?.DeepClone();

            // The missing objects are wrapped from the innermost step outwards. Example: for a.b.c
            // under a, the loop makes { "c": value } once, and "b" is then added to a with that.
            for (var i = path.Steps.Count - 1; i > depth; i--)
            {
                var step2 = path.Steps[i];

                if (step2.Name == null)
                    throw new InvalidOperationException($"Can't create the list at {Prefix(path, i)}");

                added = new JsonObject { [step2.Name] = added };
            }

            return AddProperty(document, grandparent, step.Name, added);
        }

        return SetNode(document, found, path, value);
    }

    /// <summary>The first <paramref name="count"/> steps of <paramref name="path"/>.</summary>
    static JPath Prefix(JPath path, int count) =>
        JPath.Of(path.Steps
            .Take(count)
            .Select(s => s.Name != null ? s.Name : (object)s.Index)
            .ToArray());

    /// <summary>Edits <paramref name="node"/> given what <paramref name="value"/> says about it.</summary>
    static string SetNode(JsoncDocument doc, JNode node, JPath path, JsonNode? value)
    {
        var text = doc.Text;

        switch (value, node.Kind)
        {
            case (JsonObject obj, JKind.Object):
            {
                // Names the object no longer has go first, from the last one up. The rest are
                // merged below.
                foreach (var name in node.Props
                             .Where(p => !obj.ContainsKey(p.Name))
                             .Select(p => p.Name)
                             .Reverse()
                             .ToList())
                    text = Remove(text, path.Then(name));

                foreach (var (addition, additionValue) in obj)
                {
                    // The text changed on the last pass, so every index from the earlier parse is
                    // stale; the document is parsed again before each member is looked up.
                    var document = JsoncDocument.Parse(text);
                    var existing = document.Find(path.Then(addition));

                    // A member that already says the same is skipped, so its comments, layout and
                    // place in the key order stay exactly as written.
                    if (existing != null && Same(document, existing, additionValue))
                        continue;

                    text = Set(text, path.Then(addition), additionValue);
                }

                return text;
            }

            case (JsonArray array, JKind.Array):
            {
                // What is left over goes from the end so the indexes above it do not move.
                for (var i = node.Items.Count - 1; i >= array.Count; i--)
                    text = Remove(text, path.Then(i));

                for (var i = 0; i < array.Count; i++)
                {
                    // Each removal, edit or insert shifts the offsets after it, so the list is
                    // found again in freshly parsed text every time round.
                    var document = JsoncDocument.Parse(text);
                    var listed = document.Find(path)!;

                    if (i < listed.Items.Count)
                    {
                        if (!Same(document, listed.Items[i], array[i]))
                            text = SetNode(document, listed.Items[i], path.Then(i), array[i]);
                    }
                    else
                        text = Insert(text, path, i, array[i]);
                }

                return text;
            }

            default:
            {
                // A kind mismatch, such as an object replaced by a list or a scalar, falls here
                // too. In that case the whole node is rewritten in its surroundings' style.
                if (Same(doc, node, value))
                    return text;

                return Splice(text, node.Start, node.End,
                    Write(value, StyleFor(doc, node)));
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="node"/> says exactly what <paramref name="value"/> says. A node
    /// that is the same is left as it was written, with the comments inside it.
    /// </summary>
    public static bool Same(JsoncDocument doc, JNode node, JsonNode? value) =>
        JsonNode.DeepEquals(doc.ToJson(node), value);

    /// <summary>Removes <paramref name="path"/>, along with the comma that separated it off.</summary>
    public static string Remove(string text, JPath path)
    {
        var doc = JsoncDocument.Parse(text);
        var node = doc.Find(path) ?? throw new InvalidOperationException($"Nothing at {path} to remove");
        var parent = node.Parent ?? throw new InvalidOperationException("Can't remove the whole document");

        // For a property the span starts at its key, so the key and colon go with the value.
        var keyStart = parent.Kind == JKind.Object
            ? parent.Props.First(p => p.Value == node).KeyStart
            : node.Start;
        var siblings = parent.Kind == JKind.Object
            ? parent.Props.Select(p => (p.KeyStart, p.Value)).ToList()
            : parent.Items.Select(i => (i.Start, i)).ToList();
        var index = siblings.FindIndex(s => s.Item2 == node);
        // A newline anywhere between the parent's brackets counts as multi-line, even when that
        // newline is inside a comment.
        var multiLine = text.IndexOf('\n', parent.Start, parent.End - parent.Start) >= 0;

        // The comma is taken with the element: after it, or — for the last one — before it.
        var endAfterComma = SkipSpaces(text, node.End);
        var hasCommaAfter = endAfterComma < text.Length && text[endAfterComma] == ',';
        var end = hasCommaAfter ? endAfterComma + 1 : node.End;

        // The whole-line removal only applies when nothing but spaces stand before the key or
        // element on its line.
        if (multiLine && OnlySpacesBefore(text, keyStart))
        {
            // Its own line: the whole line goes, with the line break.
            var lineStart = LineStart(text, keyStart);
            var lineEnd = SkipSpaces(text, end);

            // A comment after the element is on its line; it goes with that line.
            if (lineEnd + 1 < text.Length && text[lineEnd] == '/' && text[lineEnd + 1] == '/')
                lineEnd = LineEnd(text, lineEnd);
            // A CRLF line break is taken whole, so no lone \r is left.
            if (lineEnd < text.Length && text[lineEnd] == '\r') lineEnd++;
            if (lineEnd < text.Length && text[lineEnd] == '\n')
            {
                // This only happens when a line break is actually reached. If something else
                // follows on the same line, just the element and its comma go.
                keyStart = lineStart;
                end = lineEnd + 1;
            }
        }
        else if (!hasCommaAfter && index > 0)
        {
            // A trailing position: the comma is the one before it.
            var previous = siblings[index - 1].Item2;
            // Comments between the previous element and its comma are stepped over. Example: in
            // [1, 2], removing 2 moves the start back to the comma, so ", 2" goes and [1] is left.
            var trivia = SkipTrivia(text, previous.End);

            if (trivia < text.Length && text[trivia] == ',')
                keyStart = trivia;
        }
        else if (hasCommaAfter)
        {
            // Inline, and not last: the space that padded this one goes with it.
            end = SkipSpaces(text, end);
        }

        text = Splice(text, keyStart, end, "");

        // Removing the last element across lines can leave the new last element with a comma
        // after it; that comma goes too.
        if (!hasCommaAfter && index > 0 && multiLine)
        {
            var after = JsoncDocument.Parse(text);
            var owner = after.Find(path.Parent)!;
            var lastComma = SkipSpaces(text, (owner.Kind == JKind.Object
                ? (JNode)owner.Props[^1].Value
                : owner.Items[^1]).End);

            if (lastComma < text.Length && text[lastComma] == ','
                && !HadTrailingCommas(doc, parent, node))
                text = Splice(text, lastComma, lastComma + 1, "");
        }

        return text;
    }

    /// <summary>Whether the separator that followed <paramref name="removed"/> was a comma.</summary>
    static bool HadTrailingCommas(JsoncDocument doc, JNode parent, JNode removed)
    {
        var s = SkipSpaces(doc.Text, removed.End);

        return s < doc.Text.Length && doc.Text[s] == ',';
    }

    /// <summary>
    /// Puts <paramref name="value"/> into the list at <paramref name="listPath"/> at
    /// <paramref name="index"/>, in the layout the list already has: inline with its neighbours,
    /// or on a line of its own in the indentation the list is written at. An empty list gets an
    /// inline element.
    /// </summary>
    public static string Insert(string text, JPath listPath, int index, JsonNode? value) =>
        Insert(text, listPath, index, value, raw: null);

    /// <summary>
    /// Moves the element at index <paramref name="from"/> of the list at
    /// <paramref name="listPath"/> to index <paramref name="to"/>, in the layout the list already
    /// has. The text of the element is kept as it was written — its comments, its spacing, how
    /// long its own strings are written out — so the move is bytes, not a re-serialization.
    /// <paramref name="to"/> is clamped to the list's bounds. Moving an element to where it
    /// already is is a no-op (the text is unchanged).
    /// </summary>
    public static string Move(string text, JPath listPath, int from, int to)
    {
        var doc = JsoncDocument.Parse(text);
        var list = doc.Find(listPath) ?? throw new InvalidOperationException($"No list at {listPath}");

        if (list.Kind != JKind.Array)
            throw new InvalidOperationException($"{listPath} is not a list");
        if (from < 0 || from >= list.Items.Count)
            throw new ArgumentOutOfRangeException(nameof(from));

        // The to index counts positions in the list after the element is taken out, so the largest
        // is Count - 1.
        to = Math.Clamp(to, 0, list.Items.Count - 1);

        if (from == to)
            return text;

        // The element is taken out with its comma (and, when on its own line, the whole line)
        // and put back in at its new index as its text exactly.
        var raw = doc.TextOf(list.Items[from]);

        // The remove comes first, so Insert sees the shorter list and to lands at its final index.
        return Insert(Remove(text, listPath.Then(from)), listPath, to, value: null, raw: raw);
    }

    /// <summary>
    /// Puts a copy of the element at index <paramref name="from"/> of the list at
    /// <paramref name="listPath"/> in at index <paramref name="to"/>, the original where it is.
    /// The text of the original is used as-is (comments, spacing and all), so editing the copy
    /// afterwards changes only it. <paramref name="to"/> is clamped to the list's bounds.
    /// </summary>
    public static string Duplicate(string text, JPath listPath, int from, int to)
    {
        var doc = JsoncDocument.Parse(text);
        var list = doc.Find(listPath) ?? throw new InvalidOperationException($"No list at {listPath}");

        if (list.Kind != JKind.Array)
            throw new InvalidOperationException($"{listPath} is not a list");
        if (from < 0 || from >= list.Items.Count)
            throw new ArgumentOutOfRangeException(nameof(from));

        // Insert clamps to into 0..Count, so a to past the end appends the copy.
        return Insert(text, listPath, to, value: null, raw: doc.TextOf(list.Items[from]));
    }

    /// <summary>
    /// Puts a copy of the property <paramref name="from"/> of the object at
    /// <paramref name="objectPath"/> in under the name <paramref name="to"/>, its value written
    /// as the original's text — its comments, its spacing and all — and on its own line when the
    /// original is written that way. Throws <see cref="InvalidOperationException"/> when there is
    /// no such object, no property to copy, or <paramref name="to"/> names a property that is
    /// already there.
    /// </summary>
    public static string CopyProperty(string text, JPath objectPath, string from, string to)
    {
        var doc = JsoncDocument.Parse(text);
        var obj = doc.Find(objectPath) ?? throw new InvalidOperationException($"No object at {objectPath}");

        if (obj.Kind != JKind.Object)
            throw new InvalidOperationException($"{objectPath} is not an object");

        var source = obj.Props.FirstOrDefault(p => p.Name == from)
                     ?? throw new InvalidOperationException($"{objectPath} has no \"{from}\"");

        if (obj.Props.Any(p => p.Name == to))
            throw new InvalidOperationException($"{objectPath} has \"{to}\" already");

        // The text between the original's key and its value is reused, so the copy's colon spacing
        // and any comment there match the original.
        var written = Quote(to) + text[source.KeyEnd..source.Value.Start] + doc.TextOf(source.Value);

        var multiLine = text.IndexOf('\n', obj.Start, obj.End - obj.Start) >= 0;

        // The copy goes on the line after the original, in the original's indentation.
        if (multiLine && OnlySpacesBefore(text, source.KeyStart))
            return AppendLine(doc, source.Value.End, source.KeyStart, written);

        // Inline: after the comma that follows the original, or after the original when it is last.
        var endAfter = SkipSpaces(text, source.Value.End);

        // If a comma follows the original, the copy goes right after that comma with its own
        // comma, since something still comes after it. Otherwise it goes after the original,
        // behind a separator.
        return endAfter < text.Length && text[endAfter] == ','
            ? Splice(text, endAfter + 1, endAfter + 1, " " + written + ",")
            : Splice(text, source.Value.End, source.Value.End, Separator(doc, obj) + written);
    }

    static string Insert(string text, JPath listPath, int index, JsonNode? value, string? raw)
    {
        var doc = JsoncDocument.Parse(text);
        var list = doc.Find(listPath) ?? throw new InvalidOperationException($"No list at {listPath}");

        if (list.Kind != JKind.Array)
            throw new InvalidOperationException($"{listPath} is not a list");

        // Out-of-range indexes are clamped, not rejected: a negative index prepends and one past
        // the end appends.
        index = Math.Clamp(index, 0, list.Items.Count);

        var multiLine = text.IndexOf('\n', list.Start, list.End - list.Start) >= 0;
        // The element at the index, or the last one when appending, sets the style of the new
        // value.
        var neighbour = list.Items.Count == 0 ? null : list.Items[Math.Min(index, list.Items.Count - 1)];
        var style = neighbour != null ? StyleFor(doc, neighbour) : InlineStyle(doc, list, doc.Newline);
        var written = raw ?? Write(value, style);

        // An empty list is rewritten between its brackets, which drops any spaces or comments in
        // there. Example: "[ ]" with 1 becomes "[1]".
        if (list.Items.Count == 0)
            return Splice(text, list.Start + 1, list.End - 1, written);

        if (!multiLine)
        {
            var separator = Separator(doc, list);

            return index >= list.Items.Count
                ? Splice(text, list.Items[^1].End, list.Items[^1].End, separator + written)
                : Splice(text, list.Items[index].Start, list.Items[index].Start, written + separator);
        }

        if (index < list.Items.Count)
        {
            // Before this element, on its line of its own.
            var element = list.Items[index];

            if (OnlySpacesBefore(text, element.Start))
            {
                var lineStart = LineStart(text, element.Start);
                var indent = text[lineStart..element.Start];

                // The new element takes the line above, with the same indent. It gets its own
                // comma because the element it is placed in front of still follows.
                return Splice(text, lineStart, lineStart, indent + written + "," + doc.Newline);
            }

            // Something else is on that line: inline.
            return Splice(text, element.Start, element.Start, written + ", ");
        }

        // Appending after the last element copies that element's indentation.
        return AppendLine(doc, list.Items[^1].End, list.Items[^1].Start, written);
    }

    /// <summary>
    /// Puts <paramref name="name"/>: <paramref name="value"/> into <paramref name="obj"/> after
    /// its last property, in the layout the object already has.
    /// </summary>
    static string AddProperty(JsoncDocument doc, JNode obj, string name, JsonNode? value)
    {
        var text = doc.Text;
        var colon = ColonStyle(doc, obj);

        // An empty object is rewritten between its braces, like an empty list.
        if (obj.Props.Count == 0)
        {
            var style = InlineStyle(doc, obj, doc.Newline);
            var written = Quote(name) + colon + Write(value, style);

            // Padded the way the document pads its braces.
            return Splice(text, obj.Start + 1, obj.End - 1, style.PadBraces ? " " + written + " " : written);
        }

        var multiLine = text.IndexOf('\n', obj.Start, obj.End - obj.Start) >= 0;
        var anchor = obj.Props[^1];

        if (!multiLine)
        {
            // Inline, and the object stays inline.
            var style = InlineStyle(doc, obj, doc.Newline);
            // A nested object or list value takes its layout from a like sibling, or from how long
            // it is, instead of simply copying the parent.
            var written = Quote(name) + colon + Write(value, NestedStyle(doc, obj, value, style));

            return Splice(text, anchor.Value.End, anchor.Value.End,
                Separator(doc, obj) + written);
        }

        var sibling = StyleFor(doc, anchor.Value);
        var multiWritten = Quote(name) + colon + Write(value, NestedStyle(doc, obj, value, sibling));

        return AppendLine(doc, anchor.Value.End, anchor.KeyStart, multiWritten);
    }

    /// <summary>
    /// Puts a <paramref name="name"/>: <paramref name="value"/> pair in front of
    /// <paramref name="next"/>, the property already there. Inline the pair and the separator go
    /// in front of <paramref name="next"/>; otherwise it goes on a line of its own in
    /// <paramref name="next"/>'s indentation.
    /// </summary>
    static string AddPropertyBefore(JsoncDocument doc, JNode obj, string name, JsonNode? value, JProp next)
    {
        var text = doc.Text;
        var colon = ColonStyle(doc, obj);

        if (text.IndexOf('\n', obj.Start, obj.End - obj.Start) >= 0
            && OnlySpacesBefore(text, next.KeyStart))
        {
            var written = Quote(name) + colon
                          + Write(value, NestedStyle(doc, obj, value, StyleFor(doc, next.Value)));
            var lineStart = LineStart(text, next.KeyStart);

            return Splice(text, lineStart, lineStart,
                text[lineStart..next.KeyStart] + written + "," + doc.Newline);
        }

        var style = InlineStyle(doc, obj, doc.Newline);
        var inline = Quote(name) + colon + Write(value, NestedStyle(doc, obj, value, style));

        return Splice(text, next.KeyStart, next.KeyStart, inline + Separator(doc, obj));
    }

    /// <summary>
    /// Appends <paramref name="written"/> on a line of its own after the element that currently
    /// ends at <paramref name="end"/>, in the indentation of the line <paramref name="lineOf"/>
    /// is on. A comma that was not there is added — the element may be the last one.
    /// </summary>
    static string AppendLine(JsoncDocument doc, int end, int lineOf, string written)
    {
        var text = doc.Text;
        var indent = text[LineStart(text, lineOf)..lineOf];

        // Only the run of whitespace at the start of the line is kept, and each of its characters
        // becomes one space. This matters when lineOf is not the first thing on its line.
        if (!string.IsNullOrWhiteSpace(indent))
            indent = new string(' ', indent.Length - indent.TrimStart().Length);

        var after = SkipSpaces(text, end);
        var hadComma = after < text.Length && text[after] == ',';
        var lineEnd = hadComma ? after + 1 : end;

        // A comment after that element is on its line; keep it there.
        var afterSpace = SkipSpaces(text, lineEnd);

        if (afterSpace + 1 < text.Length && text[afterSpace] == '/' && text[afterSpace + 1] == '/')
            lineEnd = LineEnd(text, afterSpace);

        // The new element gets a comma only when the one before it had one. Then it was either not
        // last, or the file writes trailing commas.
        var inserted = doc.Newline + indent + written + (hadComma ? "," : "");

        text = Splice(text, lineEnd, lineEnd, inserted);

        // Without the comma there now: add it in front of the new element.
        if (!hadComma)
            text = Splice(text, end, end, ",");

        return text;
    }

    /// <summary>How a container's members are written, which is what a changed one is matched to.</summary>
    sealed record JStyle(
        bool Inline, bool PadBraces, string Indent, string Unit, string Newline, string Colon, string Sep);

    static JStyle StyleFor(JsoncDocument doc, JNode node)
    {
        var text = doc.Text;
        var inline = text.IndexOf('\n', node.Start, node.End - node.Start) < 0;
        var indent = LeadingIndent(text, node.Start);

        // A multi-line container's members are one unit further in than its own line; the unit
        // is taken from its first member when that stands on a line of its own.
        const string defaultUnit = "  ";
        var unit = defaultUnit;

        if (!inline)
        {
            var member = node.Kind switch
            {
                JKind.Object => node.Props.Select(p => p.KeyStart).FirstOrDefault(-1),
                _ => node.Items.Select(i => i.Start).FirstOrDefault(-1),
            };

            if (member >= 0 && OnlySpacesBefore(text, member))
            {
                var memberIndent = text[LineStart(text, member)..member];

                // The unit is the extra indentation of the first member. Example: a container line
                // indented by 2 spaces with members at 6 gives a unit of 4 spaces. If the member
                // isn't deeper, the unit stays at two spaces.
                if (memberIndent.Length > indent.Length)
                    unit = memberIndent[indent.Length..];
            }
        }

        // A container is matched to its own spacing; a plain value to that of the container
        // that holds it.
        var around = node.Kind is JKind.Object or JKind.Array ? node : node.Parent ?? node;

        return new JStyle(inline, PadsBraces(doc, around), indent, unit, doc.Newline,
            ColonStyle(doc, around), Separator(doc, around));
    }

    /// <summary>How an inline container is written: on one line, as the document is.</summary>
    static JStyle InlineStyle(JsoncDocument doc, JNode container, string newline) =>
        new(true, PadsBraces(doc, container), LeadingIndent(doc.Text, container.Start), "  ",
            newline, ColonStyle(doc, container), Separator(doc, container));

    /// <summary>
    /// How a property or element inside <paramref name="obj"/> is written, given the layout the
    /// object is already in and what <paramref name="value"/> is.
    /// </summary>
    static JStyle NestedStyle(JsoncDocument doc, JNode obj, JsonNode? value, JStyle around)
    {
        if (value is not (JsonObject or JsonArray))
            return around;

        var kind = value is JsonObject ? JKind.Object : JKind.Array;

        // A non-empty sibling of the same kind sets the layout where there is one.
        var sameKind = obj.Props
            .Select(p => p.Value)
            .FirstOrDefault(v => v.Kind == kind && v.Props.Count + v.Items.Count > 0);

        if (sameKind != null)
            return StyleFor(doc, sameKind);

        // Otherwise it goes on one line when it fits in 90 characters, or when the layout
        // around it is inline anyway.
        var inline = Write(value, around with { Inline = true }).Length <= 90 || around.Inline;

        return around with { Inline = inline };
    }

    /// <summary>
    /// Whether braces get a space inside: the first inline, non-empty object found at
    /// <paramref name="node"/>, among its members, or further up decides.
    /// </summary>
    static bool PadsBraces(JsoncDocument doc, JNode node)
    {
        for (JNode? a = node; a != null; a = a.Parent)
        {
            // The node itself, then its direct members, then each ancestor in turn. The first
            // inline non-empty object found decides.
            if (ObjectPads(doc, a) is { } padded)
                return padded;

            foreach (var member in a.Kind == JKind.Object
                         ? a.Props.Select(p => p.Value)
                         : a.Items)
                if (ObjectPads(doc, member) is { } memberPadded)
                    return memberPadded;
        }

        return false;
    }

    /// <summary>What <paramref name="node"/>'s own braces are written with; <c>null</c> when it has none to say.</summary>
    internal static bool? ObjectPads(JsoncDocument doc, JNode node) =>
        node.Kind == JKind.Object && node.Props.Count > 0
        && doc.Text.IndexOf('\n', node.Start, node.End - node.Start) < 0
            ? doc.Text[node.Start + 1] == ' '
            : null;

    /// <summary>The colon written before a value: spaced as the file's own objects are written.</summary>
    static string ColonStyle(JsoncDocument doc, JNode node)
    {
        // The nearest object with at least one property decides. Any space between its first key
        // and value means ": ".
        for (JNode? a = node; a != null; a = a.Parent)
            if (a.Kind == JKind.Object && a.Props.Count > 0)
            {
                var first = a.Props[0];

                return doc.Text[first.KeyEnd..first.Value.Start].Contains(' ') ? ": " : ":";
            }

        // A document with no non-empty object gets ": ".
        return ": ";
    }

    /// <summary>The separator between members of <paramref name="node"/>, as the file wrote it.</summary>
    static string Separator(JsoncDocument doc, JNode node)
    {
        int a, b;

        if (node.Kind == JKind.Object && node.Props.Count > 1)
        {
            a = node.Props[0].Value.End;
            b = node.Props[1].KeyStart;
        }
        else if (node.Kind == JKind.Array && node.Items.Count > 1)
        {
            a = node.Items[0].End;
            b = node.Items[1].Start;
        }
        else
        {
            return ", ";
        }

        var gap = doc.Text[a..b];

        // Between lines: just the comma. Same line: whatever the gap says around it.
        return gap.Contains('\n') ? ", " : gap.Trim() == "," ? gap : ", ";
    }

    /// <summary>
    /// A value as JSON in the given layout. Strings, numbers, booleans and null are written the
    /// way JSON writes them; containers follow the layout the document around them already has.
    /// </summary>
    static string Write(JsonNode? value, JStyle s)
    {
        var sb = new StringBuilder();

        Write(sb, value, s, s.Indent);

        return sb.ToString();
    }

    static void Write(StringBuilder sb, JsonNode? v, JStyle s, string indent)
    {
        switch (v)
        {
            case null:
                sb.Append("null");

                return;

            case JsonObject obj:
            {
                if (obj.Count == 0)
                {
                    sb.Append("{}");

                    return;
                }

                if (s.Inline)
                {
                    sb.Append(s.PadBraces ? "{ " : "{");

                    var first = true;

                    foreach (var (key, child) in obj)
                    {
                        if (!first)
                            sb.Append(s.Sep);

                        first = false;
                        sb.Append(Quote(key)).Append(s.Colon);
                        Write(sb, child, s, indent);
                    }

                    sb.Append(s.PadBraces ? " }" : "}");
                }
                else
                {
                    sb.Append('{');

                    var first = true;

                    foreach (var (key, child) in obj)
                    {
                        sb.Append(first ? "" : ",").Append(s.Newline).Append(indent + s.Unit)
                            .Append(Quote(key)).Append(s.Colon);
                        first = false;

                        // A child container of 80 characters or fewer on one line is written
                        // inline. A longer one goes over lines, one unit further in.
                        var childStyle = s with
                        {
                            Inline = child is not (JsonObject or JsonArray) ||
                                     Write(child, s with { Inline = true }).Length <= 80
                        };

                        Write(sb, child, childStyle, indent + s.Unit);
                    }

                    sb.Append(s.Newline).Append(indent).Append('}');
                }

                return;
            }

            case JsonArray array:
            {
                if (array.Count == 0)
                {
                    sb.Append("[]");

                    return;
                }

                if (s.Inline)
                {
                    sb.Append('[');

                    for (var i = 0; i < array.Count; i++)
                    {
                        if (i > 0) sb.Append(s.Sep);
                        Write(sb, array[i], s, indent);
                    }

                    sb.Append(']');
                }
                else
                {
                    sb.Append('[');

                    for (var i = 0; i < array.Count; i++)
                    {
                        sb.Append(i == 0 ? "" : ",").Append(s.Newline).Append(indent + s.Unit);

                        var itemStyle = s with
                        {
                            Inline = array[i] is not (JsonObject or JsonArray) ||
                                     Write(array[i], s with { Inline = true }).Length <= 80
                        };

                        Write(sb, array[i], itemStyle, indent + s.Unit);
                    }

                    sb.Append(s.Newline).Append(indent).Append(']');
                }

                return;
            }

            // A string is quoted; anything else is written as its JSON text.
            default:
            {
                // Strings go through Quote so they are escaped the same way as keys. Numbers,
                // booleans and other values use their own JSON text.
                var value = v.AsValue();

                if (value.TryGetValue(out string? str))
                    sb.Append(Quote(str));
                else
                    sb.Append(value.ToJsonString());

                return;
            }
        }
    }

    /// <summary>A string in JSON: quoted, and escaped only where JSON requires it.</summary>
    public static string Quote(string s) => JsonSerializer.Serialize(s, StringOptions);

    // Text plumbing. Everything above works on indexes into the file as written, and never
    // re-serializes anything it did not touch.

    static string Splice(string text, int start, int end, string with) =>
        text[..start] + with + text[end..];

    static int SkipSpaces(string text, int i)
    {
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
            i++;

        return i;
    }

    static int SkipTrivia(string text, int i)
    {
        while (i < text.Length)
        {
            // Whitespace here includes line breaks, unlike SkipSpaces, which stays on one line.
            if (char.IsWhiteSpace(text[i]))
                i++;
            else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '/')
                i = LineEnd(text, i);
            else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = close < 0 ? text.Length : close + 2;
            }
            else
                break;
        }

        return i;
    }

    static int LineStart(string text, int i)
    {
        while (i > 0 && text[i - 1] != '\n')
            i--;

        return i;
    }

    static int LineEnd(string text, int i)
    {
        while (i < text.Length && text[i] != '\n')
            i++;

        // The position is left before a CRLF's \r, so text inserted there goes ahead of the whole
        // line break.
        if (i > 0 && i <= text.Length && i - 1 >= 0 && text[i - 1] == '\r')
            i--;

        return i;
    }

    static bool OnlySpacesBefore(string text, int i)
    {
        // Everything back to the start of the line is space.
        for (var j = i - 1; j >= 0 && text[j] != '\n'; j--)
            if (text[j] != ' ' && text[j] != '\t')
                return false;

        return true;
    }

    static string LeadingIndent(string text, int i)
    {
        var start = LineStart(text, i);
        var end = start;

        while (end < text.Length && (text[end] == ' ' || text[end] == '\t'))
            end++;

        return text[start..end];
    }
}
