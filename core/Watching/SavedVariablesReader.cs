/*
 * Turns the text of a SavedVariables file into JSON nodes with a recursive reader that walks one
 * string with a single shared cursor. File reads name = value pairs until only space and comments
 * remain. Value looks at the next character to choose Table, String, Number or a keyword, and
 * Table calls Value again for each entry, so nesting follows the text. Every step first skips
 * space and comments, directly or through Expect, so they may sit between any two tokens.
 * ReadCharacters then picks the addon's characters table out of the parsed variables.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace PatchVault.Core.Watching;

/// <summary>
/// Reads the Lua subset that WoW writes to a SavedVariables file: <c>Name = value</c> lines, whose
/// values are tables (<c>["key"] =</c>, <c>[n] =</c> and positional entries), quoted strings,
/// numbers, true, false and nil, with <c>--</c> comments anywhere. Tables become JSON: a table
/// whose keys run 1 to n is an array, any other an object.
/// </summary>
public static class SavedVariablesReader
{
    /// <summary>The addon's top-level variable.</summary>
    public const string DatabaseName = "PatchVaultDB";

    /// <summary>Each top-level assignment, by name.</summary>
    /// <exception cref="FormatException">The text is not the subset WoW writes.</exception>
    public static IReadOnlyDictionary<string, JsonNode?> Parse(string text) => new Reader(text).File();

    /// <summary>
    /// Each character in the addon's file, by its "Name-Realm" key, with the number of entries in
    /// its professions table.
    /// </summary>
    /// <exception cref="FormatException">The text is not the subset WoW writes.</exception>
    public static IReadOnlyList<(string Character, JsonObject Data, int Professions)> ReadCharacters(string text)
    {
        // A missing database variable, or one with no characters entry, leaves null and so gives
        // an empty list; only entries whose value is a table count as characters.
        var characters = Parse(text).GetValueOrDefault(DatabaseName)?["characters"] as JsonObject;
        return (characters ?? [])
            .Where(pair => pair.Value is JsonObject)
            .Select(pair =>
            {
                var data = (JsonObject)pair.Value!;
                // A professions table keyed 1 to n was read as an array and any other as an
                // object, so both are counted; anything else, nil included, counts as 0.
                var professions = data["professions"] switch
                {
                    JsonObject table => table.Count,
                    JsonArray list => list.Count,
                    _ => 0,
                };
                return (pair.Key, data, professions);
            })
            .ToList();
    }

    /// <summary>
    /// One reader per text: _position is its only state, and every method leaves it just past what
    /// it consumed.
    /// </summary>
    private sealed class Reader(string text)
    {
        private int _position;

        public Dictionary<string, JsonNode?> File()
        {
            var variables = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
            // The loop ends only when nothing but space and comments is left; a name assigned
            // twice keeps its last value.
            while (SkipSpace())
            {
                var name = Identifier();
                Expect('=');
                variables[name] = Value();
            }

            return variables;
        }

        private JsonNode? Value()
        {
            if (!SkipSpace())
            {
                throw Fail("a value is missing");
            }

            // The first character decides the kind of value; a leading '-' can go to Number
            // because SkipSpace has already consumed any '--' comment.
            var c = text[_position];
            if (c == '{')
            {
                return Table();
            }

            if (c is '"' or '\'')
            {
                return JsonValue.Create(String());
            }

            if (c is '-' or '.' || char.IsAsciiDigit(c))
            {
                return Number();
            }

            // nil gives a C# null, so inside a table it still takes up its slot and its key.
            return Identifier() switch
            {
                "true" => JsonValue.Create(true),
                "false" => JsonValue.Create(false),
                "nil" => null,
                var word => throw Fail($"'{word}' is not a value"),
            };
        }

        private JsonNode Table()
        {
            Expect('{');
            var entries = new List<(string Key, JsonNode? Value)>();
            // sequential stays true only while each key equals its 1-based place: {"a", [2] = "b"}
            // gives keys 1 and 2 and so an array, while {[1] = "a", [3] = "b"} fails at the second
            // key and becomes an object.
            var sequential = true;
            var positional = 0;

            while (SkipSpace() && text[_position] != '}')
            {
                string key;
                if (text[_position] == '[')
                {
                    _position++;
                    SkipSpace();
                    // A bracketed key is either a quoted string or a number whose JSON text
                    // becomes the key, so [1] gives "1".
                    key = _position < text.Length && text[_position] is '"' or '\'' ? String() : Number().ToJsonString();
                    Expect(']');
                    Expect('=');
                }
                else
                {
                    // Positional entries count on their own, so their keys run 1, 2, 3 even when
                    // bracketed keys sit between them.
                    key = (++positional).ToString(CultureInfo.InvariantCulture);
                }

                sequential &= key == (entries.Count + 1).ToString(CultureInfo.InvariantCulture);
                entries.Add((key, Value()));

                SkipSpace();
                // A comma or semicolon may follow each entry, the last one included; without one,
                // the table must close here.
                if (_position < text.Length && text[_position] is ',' or ';')
                {
                    _position++;
                }
                else if (_position >= text.Length || text[_position] != '}')
                {
                    throw Fail("expected ',' or '}'");
                }
            }

            Expect('}');

            // An empty table has no entries to show it is a list, so {} becomes an empty object.
            if (sequential && entries.Count > 0)
            {
                return new JsonArray(entries.Select(entry => entry.Value).ToArray());
            }

            var table = new JsonObject();
            foreach (var (key, value) in entries)
            {
                // A key given twice keeps its last value.
                table[key] = value;
            }

            return table;
        }

        private string String()
        {
            var quote = text[_position++];
            var builder = new StringBuilder();
            while (true)
            {
                // A raw line break before the closing quote counts as an unclosed string; only a
                // backslash in front of it lets the string go on.
                if (_position >= text.Length || text[_position] == '\n')
                {
                    throw Fail("a string is not closed");
                }

                var c = text[_position++];
                if (c == quote)
                {
                    return builder.ToString();
                }

                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }

                if (_position >= text.Length)
                {
                    throw Fail("a string is not closed");
                }

                var escape = text[_position++];
                if (char.IsAsciiDigit(escape))
                {
                    // \ddd: up to three decimal digits give the character's code.
                    var start = _position - 1;
                    // The first digit is already consumed, so this takes at most two more: \10
                    // gives a line feed (code 10), and \1234 gives code 123 followed by a literal
                    // 4.
                    while (_position < text.Length && _position - start < 3 && char.IsAsciiDigit(text[_position]))
                    {
                        _position++;
                    }

                    builder.Append((char)int.Parse(text.AsSpan(start, _position - start), CultureInfo.InvariantCulture));
                    continue;
                }

                builder.Append(escape switch
                {
                    'n' or '\n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    'a' => '\a',
                    'b' => '\b',
                    'f' => '\f',
                    'v' => '\v',
                    '\\' or '"' or '\'' => escape,
                    _ => throw Fail($"'\\{escape}' is not an escape"),
                });
            }
        }

        private JsonNode Number()
        {
            var start = _position;
            if (text[_position] == '-')
            {
                _position++;
            }

            // Letters are taken too, so the whole token reaches the parsers, which refuse what is
            // not a number; a sign joins the token only right after an exponent letter, as in
            // 1e-5.
            while (_position < text.Length && (char.IsAsciiLetterOrDigit(text[_position]) || text[_position] == '.'
                || (text[_position] is '+' or '-' && text[_position - 1] is 'e' or 'E')))
            {
                _position++;
            }

            var token = text.AsSpan(start, _position - start);
            // Integers that fit in a long stay integers; anything else, such as 1.5 or 1e3, is
            // tried as a double.
            if (long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
            {
                return JsonValue.Create(whole);
            }

            // A value too large for a double, such as 1e999, parses as infinity and is refused,
            // because JSON cannot hold it.
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) && double.IsFinite(real))
            {
                return JsonValue.Create(real);
            }

            throw Fail($"'{token}' is not a number");
        }

        private string Identifier()
        {
            var start = _position;
            while (_position < text.Length && (char.IsAsciiLetterOrDigit(text[_position]) || text[_position] == '_'))
            {
                _position++;
            }

            // A name must not be empty or start with a digit.
            if (_position == start || char.IsAsciiDigit(text[start]))
            {
                throw Fail("expected a name");
            }

            return text[start.._position];
        }

        private void Expect(char expected)
        {
            // Space and comments are skipped before the check, so callers never skip them first.
            if (!SkipSpace() || text[_position] != expected)
            {
                throw Fail($"expected '{expected}'");
            }

            _position++;
        }

        /// <summary>Skips white space and comments; false at the end of the text.</summary>
        private bool SkipSpace()
        {
            while (_position < text.Length)
            {
                if (char.IsWhiteSpace(text[_position]))
                {
                    _position++;
                }
                else if (string.CompareOrdinal(text, _position, "--", 0, 2) == 0)
                {
                    // The comment ends at the line break, which the next pass skips as white
                    // space; a comment on the last line runs to the end of the text.
                    var end = text.IndexOf('\n', _position);
                    _position = end < 0 ? text.Length : end;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        private FormatException Fail(string message)
        {
            var line = 1 + text.AsSpan(0, Math.Min(_position, text.Length)).Count('\n');
            return new FormatException($"Line {line}: {message}.");
        }
    }
}
