// The service's stand-in (stubs/Server): evaluates the query options the panel sends (filter,
// orderby, top, skip, with or without "$") over the stored DTOs, each read as its JSON.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyritor.Server;

public static class OData
{
    public static List<T> Apply<T>(HttpRequest request, IEnumerable<T> items)
    {
        string Option(string name)
        {
            string value = request.Query["$" + name];
            return string.IsNullOrEmpty(value) ? request.Query[name].ToString() : value;
        }

        var rows = items.Select(i => (Item: i, Node: JsonSerializer.SerializeToNode(i, Json.Options))).ToList();
        string filter = Option("filter");
        if (filter.Length > 0)
        {
            var predicate = new Parser(filter).Parse();
            rows = rows.Where(r => predicate(new Scope(r.Node, null, null, null)) is true).ToList();
        }

        string orderBy = Option("orderby");
        if (orderBy.Length > 0)
        {
            // The value is split on spaces alone into a path and an optional direction, so only a
            // single sort key is handled here, unlike OData, which sorts by each key of a
            // comma-separated list.
            string[] words = orderBy.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool desc = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            Func<(T Item, JsonNode Node), object> key = r => ToValue(Resolve(new Scope(r.Node, null, null, null), words[0]));
            var comparer = Comparer<object>.Create(CompareKeys);
            rows = (desc ? rows.OrderByDescending(key, comparer) : rows.OrderBy(key, comparer)).ToList();
        }

        IEnumerable<(T Item, JsonNode Node)> page = rows;
        if (int.TryParse(Option("skip"), out int skip))
        {
            page = page.Skip(skip);
        }

        if (int.TryParse(Option("top"), out int top))
        {
            page = page.Take(top);
        }

        return page.Select(r => r.Item).ToList();
    }

    /// <summary>
    /// The item, and the variables of the any() lambdas around the current expression.
    /// </summary>
    private record Scope(JsonNode Item, string Variable, JsonNode Value, Scope Outer);

    private static JsonNode Resolve(Scope scope, string path)
    {
        string[] segments = path.Split('/');
        JsonNode node = scope.Item;
        for (var s = scope; s != null; s = s.Outer)
        {
            if (s.Variable != null && s.Variable.Equals(segments[0], StringComparison.OrdinalIgnoreCase))
            {
                node = s.Value;
                segments = segments[1..];
                break;
            }
        }

        foreach (string segment in segments)
        {
            node = node is JsonObject obj
                ? obj.FirstOrDefault(p => p.Key.Equals(segment, StringComparison.OrdinalIgnoreCase)).Value
                : null;
        }

        return node;
    }

    private static object ToValue(JsonNode node)
    {
        if (node is not JsonValue value)
        {
            return node;
        }

        return value.GetValueKind() switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Number => value.GetValue<double>(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };
    }

    /// <summary>
    /// A date literal (yyyy-MM-dd) compares the date part of a stored time; otherwise values of the
    /// same kind compare as they are, and values of different kinds are unordered (null).
    /// </summary>
    private static int? Order(object a, object b)
    {
        if (a is DateOnly || b is DateOnly)
        {
            DateOnly? x = AsDate(a), y = AsDate(b);
            return x.HasValue && y.HasValue ? x.Value.CompareTo(y.Value) : null;
        }

        return (a, b) switch
        {
            (string x, string y) => string.CompareOrdinal(x, y),
            (double x, double y) => x.CompareTo(y),
            (bool x, bool y) => x.CompareTo(y),
            _ => null
        };
    }

    private static DateOnly? AsDate(object value)
    {
        return value switch
        {
            DateOnly date => date,
            string text when DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) => DateOnly.FromDateTime(time),
            _ => null
        };
    }

    private static bool Equal(object a, object b)
    {
        return a == null || b == null ? a == null && b == null : Order(a, b) == 0;
    }

    private static int CompareKeys(object a, object b)
    {
        if (a == null || b == null)
        {
            return (a == null ? 0 : 1) - (b == null ? 0 : 1);
        }

        return Order(a, b) ?? 0;
    }

    private enum Kind { Name, Text, Number, Date, Open, Close, Comma, Colon, End }

    private record Token(Kind Kind, string Text, object Value);

    /// <summary>
    /// Recursive descent over: or, and, comparisons (eq ge le, in (...)), brackets,
    /// contains(a, b), tolower(a), path/any(v: ...), literals and property paths.
    /// </summary>
    private class Parser
    {
        private readonly List<Token> m_tokens = new();
        private int m_pos;

        public Parser(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if ("(),:".Contains(c))
                {
                    m_tokens.Add(new Token(c switch { '(' => Kind.Open, ')' => Kind.Close, ',' => Kind.Comma, _ => Kind.Colon }, c.ToString(), null));
                    i++;
                }
                else if (c == '\'')
                {
                    var sb = new System.Text.StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= text.Length)
                        {
                            throw new ApiException(400, "The filter has an open string.");
                        }

                        if (text[i] == '\'')
                        {
                            if (i + 1 < text.Length && text[i + 1] == '\'')
                            {
                                sb.Append('\'');
                                i++;
                                continue;
                            }

                            i++;
                            break;
                        }

                        sb.Append(text[i]);
                    }

                    m_tokens.Add(new Token(Kind.Text, sb.ToString(), sb.ToString()));
                }
                else if (char.IsDigit(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    int start = i++;
                    // A literal with a time part (digits, 'T', ':' and 'Z') is read as one word,
                    // but it is neither a yyyy-MM-dd date nor a number, so it gives a 400 error
                    // here, while OData accepts DateTimeOffset literals.
                    while (i < text.Length && (char.IsDigit(text[i]) || ".-:TZ".Contains(text[i])))
                    {
                        i++;
                    }

                    string word = text[start..i];
                    if (DateOnly.TryParseExact(word, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    {
                        m_tokens.Add(new Token(Kind.Date, word, date));
                    }
                    else if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    {
                        m_tokens.Add(new Token(Kind.Number, word, number));
                    }
                    else
                    {
                        throw new ApiException(400, $"The filter has a bad value: {word}");
                    }
                }
                else if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || "_/$.".Contains(text[i])))
                    {
                        i++;
                    }

                    m_tokens.Add(new Token(Kind.Name, text[start..i], null));
                }
                else
                {
                    throw new ApiException(400, $"The filter has an unexpected '{c}' at {i}.");
                }
            }

            m_tokens.Add(new Token(Kind.End, "", null));
        }

        public Func<Scope, object> Parse()
        {
            var expression = Or();
            Expect(Kind.End);
            return expression;
        }

        private Token Peek => m_tokens[m_pos];

        private Token Expect(Kind kind)
        {
            if (Peek.Kind != kind)
            {
                throw new ApiException(400, $"The filter expects {kind} but has '{Peek.Text}' (at token {m_pos}).");
            }

            return m_tokens[m_pos++];
        }

        private bool AcceptWord(string word)
        {
            if (Peek.Kind == Kind.Name && Peek.Text.Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                m_pos++;
                return true;
            }

            return false;
        }

        private Func<Scope, object> Or()
        {
            var left = And();
            while (AcceptWord("or"))
            {
                var a = left;
                var b = And();
                left = s => a(s) is true || b(s) is true;
            }

            return left;
        }

        private Func<Scope, object> And()
        {
            var left = Comparison();
            while (AcceptWord("and"))
            {
                var a = left;
                var b = Comparison();
                left = s => a(s) is true && b(s) is true;
            }

            return left;
        }

        private Func<Scope, object> Comparison()
        {
            var left = Value();
            // Only eq, ge and le are comparison operators here; OData's ne, gt, lt and not are
            // left unparsed, so a filter that uses them fails with a 400 error at
            // Expect(Kind.End).
            string op = Peek.Kind == Kind.Name ? Peek.Text.ToLowerInvariant() : null;
            switch (op)
            {
                case "eq" or "ge" or "le":
                    m_pos++;
                    var right = Value();
                    return s =>
                    {
                        object a = left(s), b = right(s);
                        if (op == "eq")
                        {
                            return Equal(a, b);
                        }

                        int? order = a == null || b == null ? null : Order(a, b);
                        return order.HasValue && (op == "ge" ? order >= 0 : order <= 0);
                    };
                case "in":
                    m_pos++;
                    Expect(Kind.Open);
                    var list = new List<Func<Scope, object>> { Value() };
                    while (Peek.Kind == Kind.Comma)
                    {
                        m_pos++;
                        list.Add(Value());
                    }

                    Expect(Kind.Close);
                    return s =>
                    {
                        object a = left(s);
                        return list.Any(v => Equal(a, v(s)));
                    };
                default:
                    return left;
            }
        }

        private Func<Scope, object> Value()
        {
            var token = m_tokens[m_pos++];
            switch (token.Kind)
            {
                case Kind.Open:
                    var inner = Or();
                    Expect(Kind.Close);
                    return inner;
                case Kind.Text or Kind.Number or Kind.Date:
                    return _ => token.Value;
                case Kind.Name:
                    break;
                default:
                    throw new ApiException(400, $"The filter has an unexpected {(token.Kind == Kind.End ? "end" : "'" + token.Text + "'")}.");
            }

            string name = token.Text;
            switch (name.ToLowerInvariant())
            {
                case "true":
                    return _ => true;
                case "false":
                    return _ => false;
            }

            if (Peek.Kind != Kind.Open)
            {
                return s => ToValue(Resolve(s, name));
            }

            m_pos++;
            // Only any is a lambda here; OData's all(v: ...) falls through to the function branch
            // and fails with a 400 error.
            if (name.EndsWith("/any", StringComparison.OrdinalIgnoreCase))
            {
                return Lambda(name[..^4]);
            }

            var args = new List<Func<Scope, object>> { Or() };
            while (Peek.Kind == Kind.Comma)
            {
                m_pos++;
                args.Add(Or());
            }

            Expect(Kind.Close);
            // Only contains and tolower are known; other OData functions such as startswith,
            // endswith or toupper give a 400 error here.
            return (name.ToLowerInvariant(), args.Count) switch
            {
                ("contains", 2) => s => args[0](s) is string a && args[1](s) is string b && a.Contains(b, StringComparison.Ordinal),
                ("tolower", 1) => s => (args[0](s) as string)?.ToLowerInvariant(),
                _ => throw new ApiException(400, $"The filter has an unknown function {name}.")
            };
        }

        private Func<Scope, object> Lambda(string path)
        {
            // A variable is required, so OData's argument-less any(), which tests for a non-empty
            // collection, gives a 400 error here.
            string variable = Expect(Kind.Name).Text;
            Expect(Kind.Colon);
            var body = Or();
            Expect(Kind.Close);
            return s => (Resolve(s, path) as JsonArray ?? new JsonArray()).Any(e => body(new Scope(s.Item, variable, e, s)) is true);
        }
    }
}
