/*
 * Parses JSONC text into a tree of JNode values, each keeping the start and end offsets of its
 * text and, for properties, of its key, so that edits can splice the original text by position.
 * JsoncDocument.Parse runs a private recursive-descent Parser whose At cursor moves forward
 * through the text. Trivia skips whitespace and comments between tokens, Value builds one node and
 * recurses into objects and arrays, and Fail turns the cursor into a line and column for a
 * JsoncException. Find walks a JPath through the tree, TextOf returns a node's written slice, and
 * ToJson rebuilds a System.Text.Json tree without comments or layout.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace TorsaTec.Design.Jsonc;

/// <summary>A <c>.jsonc</c> file that will not parse: what is wrong, and on which line and column.</summary>
public sealed class JsoncException(string message, int line, int column)
    : FormatException($"{message} (line {line}, column {column})")
{
    /// <summary>
    /// Line and Column are both 1-based, as Parser.Fail counts them up to the cursor.
    /// </summary>
    public int Line { get; } = line;
    public int Column { get; } = column;
}

/// <summary>One property of an object: its name, where its key stands, and its value.</summary>
public sealed class JProp(string name, JNode value, int keyStart, int keyEnd)
{
    public string Name { get; } = name;
    public JNode Value { get; } = value;
    /// <summary>The key's opening quote.</summary>
    public int KeyStart { get; } = keyStart;
    /// <summary>Just past the key's closing quote.</summary>
    public int KeyEnd { get; } = keyEnd;
}

/// <summary>
/// A value in the document and where it stands: <see cref="Start"/> is its first character,
/// <see cref="End"/> just past its last, so the text between is the value as written.
/// </summary>
public sealed class JNode
{
    public JKind Kind { get; internal set; }
    public int Start { get; internal set; }
    public int End { get; internal set; }
    public JNode? Parent { get; internal set; }
    /// <summary>
    /// Properties are kept in text order with duplicate names included; the indexer and Has match
    /// names by ordinal comparison, and the indexer returns the first match.
    /// </summary>
    public List<JProp> Props { get; } = [];
    public List<JNode> Items { get; } = [];

    /// <summary>A string's value, or a number's text.</summary>
    internal string? Scalar { get; set; }

    /// <summary>The value of property <paramref name="name"/>; null when there is none or this is no object.</summary>
    public JNode? this[string name] => Props.FirstOrDefault(p => p.Name == name)?.Value;

    public bool Has(string name) => Props.Any(p => p.Name == name);

    public string? AsString() => Kind == JKind.String ? Scalar : null;

    /// <summary>
    /// The cast truncates toward zero, so "2.9" gives 2, "-2.9" gives -2 and "1e3" gives 1000.
    /// </summary>
    public int? AsInt() =>
        Kind == JKind.Number && double.TryParse(Scalar, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)d : null;
}

/// <summary>
/// A <c>.jsonc</c> text parsed with every value's place in it: JSON with <c>//</c> and
/// <c>/* */</c> comments and trailing commas. <see cref="JsoncEdit"/> edits the text by these places.
/// </summary>
public sealed class JsoncDocument
{
    public string Text { get; }
    public JNode Root { get; }
    /// <summary>The line break the file writes: CRLF when it has one, else LF.</summary>
    public string Newline { get; }

    JsoncDocument(string text, JNode root)
    {
        Text = text;
        Root = root;
        // One CRLF anywhere in the text makes CRLF the newline for the whole document.
        Newline = text.Contains("\r\n") ? "\r\n" : "\n";
    }

    public static JsoncDocument Parse(string text)
    {
        var p = new Parser(text);
        p.Trivia();
        var root = p.Value(null);
        p.Trivia();

        if (p.At < text.Length)
            throw p.Fail("Text after the end of the document");

        return new JsoncDocument(text, root);
    }

    /// <summary>The node at <paramref name="path"/>, or null when a step is not there.</summary>
    public JNode? Find(JPath path)
    {
        JNode? node = Root;

        foreach (var step in path.Steps)
        {
            // A mismatched step returns null instead of throwing, such as a name on an array, an
            // index on an object, or an index that is negative or past the end.
            node = step.Name is not null
                ? node.Kind == JKind.Object ? node[step.Name] : null
                : node.Kind == JKind.Array && step.Index >= 0 && step.Index < node.Items.Count ? node.Items[step.Index] : null;

            if (node is null)
                return null;
        }

        return node;
    }

    /// <summary>The node as written, comments inside it included.</summary>
    public string TextOf(JNode node) => Text[node.Start..node.End];

    /// <summary>The node's value without its comments and layout.</summary>
    public JsonNode? ToJson(JNode? node)
    {
        switch (node?.Kind)
        {
            case null or JKind.Null: return null;
            case JKind.True: return JsonValue.Create(true);
            case JKind.False: return JsonValue.Create(false);
            case JKind.String: return JsonValue.Create(node.Scalar);
            case JKind.Number: return JsonNode.Parse(node.Scalar!);
            case JKind.Array:
            {
                var a = new JsonArray();
                foreach (var item in node.Items) a.Add(ToJson(item));
                return a;
            }
            default:
            {
                var o = new JsonObject();
                // If a name appears more than once, each later property overwrites the earlier
                // one, so the last one wins.
                foreach (var p in node.Props) o[p.Name] = ToJson(p.Value);
                return o;
            }
        }
    }

    sealed class Parser(string text)
    {
        public int At;

        public JsoncException Fail(string message)
        {
            int line = 1, column = 1;

            for (var i = 0; i < At && i < text.Length; i++)
                if (text[i] == '\n') { line++; column = 1; }
                else column++;

            return new JsoncException(message, line, column);
        }

        public void Trivia()
        {
            while (At < text.Length)
            {
                // A // comment stops at its newline, and the whitespace branch then consumes it. A
                // comment that runs to the end of the text simply ends the loop.
                if (char.IsWhiteSpace(text[At])) At++;
                else if (text[At] == '/' && At + 1 < text.Length && text[At + 1] == '/')
                {
                    while (At < text.Length && text[At] != '\n') At++;
                }
                else if (text[At] == '/' && At + 1 < text.Length && text[At + 1] == '*')
                {
                    var close = text.IndexOf("*/", At + 2, StringComparison.Ordinal);
                    if (close < 0) throw Fail("Unclosed comment");
                    At = close + 2;
                }
                else return;
            }
        }

        public JNode Value(JNode? parent)
        {
            if (At >= text.Length)
                throw Fail("Unexpected end of the document");

            // Start is taken at the value's first character and End after its closing bracket, so
            // comments inside the value fall within its span. Parent links each node to the object
            // or array that holds it.
            var node = new JNode { Start = At, Parent = parent };
            var c = text[At];

            if (c == '{')
            {
                node.Kind = JKind.Object;
                At++;
                Trivia();

                while (At < text.Length && text[At] != '}')
                {
                    // KeyStart and KeyEnd mark the quotes as written, while the name itself is
                    // decoded by the same escape reader as string values.
                    if (text[At] != '"') throw Fail("Expected a property name in quotes");
                    var keyStart = At;
                    var name = String();
                    var keyEnd = At;
                    Trivia();
                    if (At >= text.Length || text[At] != ':') throw Fail("Expected ':'");
                    At++;
                    Trivia();
                    node.Props.Add(new JProp(name, Value(node), keyStart, keyEnd));
                    // Comma returns false at the closing brace and ends the loop. After a trailing
                    // comma, the loop condition sees the brace and stops, so {"a":1,} holds one
                    // property.
                    if (!Comma('}')) break;
                }

                // Close also reports text that ends inside an unclosed object.
                Close('}');
            }
            else if (c == '[')
            {
                node.Kind = JKind.Array;
                At++;
                Trivia();

                while (At < text.Length && text[At] != ']')
                {
                    node.Items.Add(Value(node));
                    // Trailing commas work here the same way as in objects: [1,2,] ends with two
                    // items.
                    if (!Comma(']')) break;
                }

                Close(']');
            }
            else if (c == '"')
            {
                node.Kind = JKind.String;
                node.Scalar = String();
            }
            else if (c == '-' || char.IsAsciiDigit(c))
            {
                var start = At;
                // The scanner greedily takes digits, '.', exponent letters and signs, then
                // double.TryParse in the invariant culture checks them. If that fails, At goes
                // back to the number's start, so the error points at its first character.
                if (text[At] == '-') At++;
                while (At < text.Length && (char.IsAsciiDigit(text[At]) || text[At] is '.' or 'e' or 'E' or '+' or '-')) At++;
                node.Kind = JKind.Number;
                node.Scalar = text[start..At];
                if (!double.TryParse(node.Scalar, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    At = start;
                    throw Fail($"Bad number '{node.Scalar}'");
                }
            }
            else if (Word("true")) node.Kind = JKind.True;
            else if (Word("false")) node.Kind = JKind.False;
            else if (Word("null")) node.Kind = JKind.Null;
            else throw Fail($"Unexpected '{c}'");

            node.End = At;

            return node;
        }

        /// <summary>After a member: a comma (a trailing one too), or the closing bracket.</summary>
        bool Comma(char close)
        {
            Trivia();

            if (At < text.Length && text[At] == ',')
            {
                At++;
                Trivia();
                return true;
            }

            if (At < text.Length && text[At] == close)
                return false;

            throw Fail($"Expected ',' or '{close}'");
        }

        void Close(char close)
        {
            if (At >= text.Length || text[At] != close)
                throw Fail($"Expected '{close}'");
            At++;
        }

        bool Word(string word)
        {
            if (string.CompareOrdinal(text, At, word, 0, word.Length) != 0)
                return false;
            At += word.Length;
            return true;
        }

        string String()
        {
            var sb = new StringBuilder();
            At++;

            while (true)
            {
                // A raw newline inside a string counts as an unclosed string, so a missing closing
                // quote is reported on its own line.
                if (At >= text.Length || text[At] == '\n') throw Fail("Unclosed string");
                var c = text[At++];

                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (At >= text.Length) throw Fail("Unclosed string");

                var e = text[At++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        // Exactly four hex digits are read and appended as one UTF-16 code unit,
                        // so a character outside the basic plane needs two escapes.
                        if (At + 4 > text.Length || !int.TryParse(text.AsSpan(At, 4), NumberStyles.HexNumber, null, out var code))
                            throw Fail("Bad \\u escape");
                        sb.Append((char)code);
                        At += 4;
                        break;
                    case '"' or '\\' or '/': sb.Append(e); break;
                    // Stepping back one character makes the error's column point at the escape
                    // letter rather than the character after it.
                    default: At--; throw Fail($"Bad escape '\\{e}'");
                }
            }
        }
    }
}
