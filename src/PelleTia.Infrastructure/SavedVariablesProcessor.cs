/*
 * Converts a SavedVariables Lua file into JSON with a restricted parser that accepts only table
 * data. The result is then used in one of three ways: single sections are pulled out, two sections
 * are stripped and the rest is written back as Lua for guild upload, or a versioned JSON envelope
 * is built. Each public entry point rejects blank input or text over 64,000,000 characters before
 * parsing. Parsed tables always become JsonObjects with string keys, and positional entries get
 * the keys "1", "2" and so on.
 */
using PelleTia.Core;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace PelleTia.Infrastructure;

public sealed class SavedVariablesProcessor : ISavedVariablesProcessor
{
    public static JsonObject ReadPlayerCharacters(string lua)
    {
        if (string.IsNullOrWhiteSpace(lua) || lua.Length > 64_000_000) throw new InvalidDataException("Invalid SavedVariables size.");
        // A missing playerCharacters entry, or one that is not a table, yields an empty object
        // rather than null.
        return new LuaParser(lua).Parse()["playerCharacters"] as JsonObject ?? new JsonObject();
    }

    public static string ForGuildUpload(string lua)
    {
        if (string.IsNullOrWhiteSpace(lua) || lua.Length > 64_000_000) throw new InvalidDataException("Invalid SavedVariables size.");
        var root = new LuaParser(lua).Parse();
        // The non-short-circuit | runs both removals. If neither section was present, the original
        // text is returned untouched instead of being re-serialized.
        if (!(root.Remove("playerCharacters") | root.Remove("raffleSync"))) return lua;
        // The text is rebuilt from the parsed tree, so comments and formatting are lost. Keys come
        // back quoted, so {10,20} is written as {["1"]=10,["2"]=20}.
        return "AltaBexGuildAuditDB = " + GuildLiteral(JsonSerializer.SerializeToElement(root)) + "\n";
    }

    private static string GuildQuote(string value)
    {
        var b = new StringBuilder("\"");
        foreach (char c in value)
        {
            // Quotes and backslashes get a backslash, and control characters become three-digit
            // decimal escapes, so a tab turns into \009. The parser's decimal-escape branch reads
            // these back.
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32 || c == 127) b.Append('\\').Append(((int)c).ToString("D3", System.Globalization.CultureInfo.InvariantCulture));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// Parsed nil values are stored as JSON nulls, which land in the fallback arm and are written
    /// back as nil entries.
    /// </summary>
    private static string GuildLiteral(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", value.EnumerateObject().Select(p => "[" + GuildQuote(p.Name) + "]=" + GuildLiteral(p.Value))) + "}",
        JsonValueKind.Array => "{" + string.Join(",", value.EnumerateArray().Select(GuildLiteral)) + "}",
        JsonValueKind.String => GuildQuote(value.GetString()!),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => "nil"
    };

    public static JsonObject ReadRaffleChanges(string lua)
    {
        if (string.IsNullOrWhiteSpace(lua) || lua.Length > 64_000_000) throw new InvalidDataException("Invalid SavedVariables size.");
        return new LuaParser(lua).Parse()["raffleSync"] as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Only these root entries are copied into the envelope. Any other top-level data, including
    /// playerCharacters and raffleSync, is left out.
    /// </summary>
    private static readonly string[] ExportSections =
        { "auditData", "chapterPolicies", "manualPasses", "currentAudit", "reports", "feedback", "recruiting", "calendar", "bank", "roster", "chat", "lottery" };

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public ProcessedSnapshotResult Process(string lua, string account, string sha256, DateTimeOffset capturedUtc)
    {
        if (string.IsNullOrWhiteSpace(lua)) throw new InvalidDataException("SavedVariables file is empty.");
        if (lua.Length > 64_000_000) throw new InvalidDataException("SavedVariables file exceeds the 64 MB processing limit.");
        JsonObject root = new LuaParser(lua).Parse();
        var sections = new JsonObject();
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (string name in ExportSections)
            if (root[name] is { } node) { sections[name] = node.DeepClone(); counts[name] = CountRecords(node); }
        var identity = FindIdentity(root);
        var envelope = new JsonObject {
            ["schemaVersion"] = 1,
            ["source"] = new JsonObject { ["account"] = account, ["sha256"] = sha256, ["capturedUtc"] = capturedUtc, ["sourceBytes"] = Encoding.UTF8.GetByteCount(lua) },
            ["identity"] = new JsonObject { ["guildName"] = identity.GuildName, ["guildRealm"] = identity.GuildRealm, ["character"] = identity.Character },
            ["validation"] = new JsonObject { ["status"] = "valid", ["processedUtc"] = DateTimeOffset.UtcNow },
            ["sectionCounts"] = JsonSerializer.SerializeToNode(counts, Options),
            ["sections"] = sections
        };
        // The 1 passed here matches schemaVersion in the envelope.
        return new ProcessedSnapshotResult(envelope.ToJsonString(Options), 1, identity.GuildName, identity.GuildRealm, identity.Character, counts);
    }

    private static int CountRecords(JsonNode node)
    {
        // Arrays count their elements, and any scalar counts as one record.
        if (node is not JsonObject j) return node is JsonArray a ? a.Count : 1;
        // The first listed child that is a table decides the count. For example,
        // {snapshots={a=…,b=…},size=9} counts 2, not the object's own 2 keys.
        foreach (string c in new[] { "transactions", "events", "snapshots", "messages", "reports", "submissions", "templates" })
            if (j[c] is JsonObject inner) return inner.Count;
        return j.Count;
    }

    private static (string GuildName, string GuildRealm, string Character) FindIdentity(JsonObject root)
    {
        string name = "", realm = "", character = "";
        if (root["roster"]?["snapshots"] is JsonObject snapshots)
        {
            JsonObject? newest = null;
            long best = long.MinValue;
            foreach (var kvp in snapshots)
                if (kvp.Value is JsonObject s && Long(s["capturedAt"]) is var c && c >= best) { best = c; newest = s; }
            if (newest is not null)
            {
                name = Text(newest["guildName"]); realm = Text(newest["realm"]);
                // The character is the name of the first member in file order.
                if (newest["members"] is JsonObject m) character = m.FirstOrDefault().Value?["name"]?.GetValue<string>() ?? "";
            }
        }
        if (name.Length == 0 || realm.Length == 0)
            if (root["bank"]?["snapshots"] is JsonObject b && b.LastOrDefault().Value is JsonObject bs)
            {
                name = Text(bs["guildName"]); realm = Text(bs["guildRealm"]); character = Text(bs["scannedBy"]);
            }
        return (name, realm, character);
    }

    private static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out string? s) ? s! : "";
    private static long Long(JsonNode? node) => node is JsonValue v && v.TryGetValue<long>(out long l) ? l : 0;

    // Restricted Lua parser: accepts the SavedVariables table constructor and ordinary data, rejects executable syntax.
    private sealed class LuaParser
    {
        /// <summary>
        /// The depth and value-count caps bound recursion and memory for hostile or corrupt files.
        /// Each key and each value counts toward MaxValues.
        /// </summary>
        private const int MaxDepth = 80, MaxValues = 2_000_000;
        private readonly string text;
        private int index, values;
        public LuaParser(string text) => this.text = text;

        public JsonObject Parse()
        {
            Skip();
            // The file must be a single assignment to this exact name. An optional semicolon may
            // follow, and anything after it fails at the end-of-text check.
            if (Identifier() != "AltaBexGuildAuditDB") Fail("Expected AltaBexGuildAuditDB assignment");
            Consume('=');
            JsonNode? value = Read(0);
            Skip();
            if (Peek() == ';') { index++; Skip(); }
            if (index != text.Length) Fail("Unexpected executable or additional Lua content");
            return value as JsonObject ?? throw Error("SavedVariables root must be a table");
        }

        private JsonNode? Read(int depth)
        {
            if (depth > MaxDepth) Fail("Maximum nesting depth exceeded");
            if (++values > MaxValues) Fail("Maximum value count exceeded");
            Skip();
            char c = Peek();
            // Only tables raise the depth, so Read fails once tables nest more than 80 levels.
            if (c == '{') return Table(depth + 1);
            if (c is '"' or '\'') return JsonValue.Create(String());
            // A lone sign or dot still enters Number and fails there, because neither long nor
            // double can parse it.
            if (char.IsDigit(c) || c is '-' or '+' or '.') return Number();
            string word = Identifier();
            // nil yields a null node. Table still stores it, so the key stays present with a JSON
            // null value.
            return word switch { "true" => JsonValue.Create(true), "false" => JsonValue.Create(false), "nil" => null, _ => throw Error($"Unsupported Lua value '{word}'") };
        }

        private JsonObject Table(int depth)
        {
            Consume('{');
            var obj = new JsonObject();
            // Positional entries are numbered from 1 as in Lua. The counter advances only for
            // positional items, so {a=1,"x"} keys "x" as "1".
            long nextIndex = 1;
            while (true)
            {
                Skip();
                if (Peek() == '}') break;
                string key;
                JsonNode? value;
                if (Peek() == '[')
                {
                    index++;
                    JsonNode? rawKey = Read(depth);
                    Consume(']');
                    Consume('=');
                    key = Key(rawKey);
                    value = Read(depth);
                }
                else
                {
                    // If a name is not followed by '=', the position is rewound so Read can parse
                    // it again as true, false or nil, or reject it.
                    int mark = index;
                    string? candidate = null;
                    if (char.IsLetter(Peek()) || Peek() == '_') { candidate = Identifier(); Skip(); }
                    if (candidate is not null && Peek() == '=')
                    {
                        index++;
                        key = candidate;
                        value = Read(depth);
                    }
                    else
                    {
                        index = mark;
                        key = (nextIndex++).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        value = Read(depth);
                    }
                }
                // A repeated key overwrites the earlier value, so [1]="a" followed by a positional
                // "b" keeps only "b" under "1".
                obj[key] = value;
                Skip();
                // A trailing separator before '}' is accepted, as in Lua.
                if (Peek() == ',' || Peek() == ';') index++;
                else if (Peek() != '}') Fail("Expected table separator or closing brace");
            }
            index++;
            return obj;
        }

        private static string Key(JsonNode? node)
        {
            if (node is JsonValue v)
            {
                if (v.TryGetValue<string>(out string? s)) return s!;
                if (v.TryGetValue<long>(out long l)) return l.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Fractional keys use round-trip formatting, so [1.5] becomes "1.5".
                if (v.TryGetValue<double>(out double d)) return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            throw new InvalidDataException("Unsupported Lua table key.");
        }

        private JsonNode Number()
        {
            int start = index;
            if (Peek() is '-' or '+') index++;
            while (char.IsDigit(Peek())) index++;
            if (Peek() == '.') { index++; while (char.IsDigit(Peek())) index++; }
            if (Peek() is 'e' or 'E')
            { index++; if (Peek() is '-' or '+') index++; while (char.IsDigit(Peek())) index++; }
            string raw = text[start..index];
            // Plain integers within the long range stay integers. Exponents or overflow fall
            // through to double, so 1e3 becomes the double 1000.
            if (long.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long i)) return JsonValue.Create(i)!;
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)) return JsonValue.Create(d)!;
            Fail("Invalid number"); return JsonValue.Create(0)!;
        }

        private string String()
        {
            char quote = text[index++];
            var b = new StringBuilder();
            while (index < text.Length)
            {
                char c = text[index++];
                if (c == quote) return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (index >= text.Length) Fail("Unterminated escape");
                c = text[index++];
                if (char.IsDigit(c))
                {
                    string digits = c.ToString();
                    while (digits.Length < 3 && char.IsDigit(Peek())) digits += text[index++];
                    b.Append((char)int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (c == 'x')
                {
                    if (index + 2 > text.Length) Fail("Invalid hex escape");
                    // Exactly two characters are taken after \x.
                    b.Append((char)int.Parse(text.Substring(index, 2), System.Globalization.NumberStyles.HexNumber));
                    index += 2;
                }
                else b.Append(c switch { 'a' => '\a', 'b' => '\b', 'f' => '\f', 'n' => '\n', 'r' => '\r', 't' => '\t', 'v' => '\v', '\\' => '\\', '"' => '"', '\'' => '\'', _ => c });
            }
            Fail("Unterminated string"); return "";
        }

        private string Identifier()
        {
            Skip();
            int start = index;
            if (!char.IsLetter(Peek()) && Peek() != '_') Fail("Expected identifier");
            index++;
            while (char.IsLetterOrDigit(Peek()) || Peek() == '_') index++;
            return text[start..index];
        }

        private void Consume(char c) { Skip(); if (Peek() != c) Fail($"Expected '{c}'"); index++; }

        /// <summary>
        /// Skips whitespace and "--" comments to the end of the line. Every token reader calls this
        /// first.
        /// </summary>
        private void Skip()
        {
            while (index < text.Length)
            {
                if (char.IsWhiteSpace(text[index])) { index++; continue; }
                if (index + 1 < text.Length && text[index] == '-' && text[index + 1] == '-')
                {
                    index += 2;
                    while (index < text.Length && text[index] != '\n') index++;
                    continue;
                }
                break;
            }
        }

        private char Peek() => index < text.Length ? text[index] : '\0';
        /// <summary>
        /// The character offset in the message points to where parsing stopped.
        /// </summary>
        private InvalidDataException Error(string message) => new($"{message} at character {index}.");
        private void Fail(string message) => throw Error(message);
    }
}
