namespace ZalvaDex.Core.Services;

/// <summary>Minimal Quake-family (GoldSrc) script parsing. Statements are ';'-separated; '"'-quoted
/// strings may contain spaces.</summary>
public static class ConfigBindParser
{
    // '//' starts a comment only outside a quoted string.
    public static string StripComment(string line)
    {
        bool inQuote = false;
        // The loop stops one short of the end because it reads line[i + 1]; a lone trailing '/' is
        // kept.
        for (int i = 0; i < line.Length - 1; i++)
        {
            // A quote toggles state, so an unbalanced quote leaves the rest of the line treated as
            // quoted and any later '//' is kept.
            if (line[i] == '"') inQuote = !inQuote;
            else if (!inQuote && line[i] == '/' && line[i + 1] == '/') return line[..i];
        }
        return line;
    }

    // Splits on ';' that is not inside a quoted string (bind keys are quoted, e.g. bind ";").
    public static List<string> SplitStatements(string s)
    {
        var list = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool inQuote = false;
        foreach (char ch in s)
        {
            // Quotes are kept in the statement so Tokenize can still see which parts were quoted.
            if (ch == '"') { inQuote = !inQuote; cur.Append(ch); }
            else if (ch == ';' && !inQuote) { list.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        // The tail after the last ';' is always added, so a trailing ';' yields an empty final
        // statement and empty input yields one empty string.
        list.Add(cur.ToString());
        return list;
    }

    /// <summary>
    /// Splits on whitespace, keeping a quoted run as one token without its quotes. An unclosed
    /// quote runs to the end of the line; "" yields an empty token.
    /// </summary>
    public static List<string> Tokenize(string line)
    {
        var tokens = new List<string>();
        int i = 0, n = line.Length;
        while (i < n)
        {
            while (i < n && char.IsWhiteSpace(line[i])) i++;
            if (i >= n) break;
            if (line[i] == '"')
            {
                i++;
                int start = i;
                while (i < n && line[i] != '"') i++;
                tokens.Add(line[start..i]);
                if (i < n) i++;
            }
            else
            {
                int start = i;
                while (i < n && !char.IsWhiteSpace(line[i]) && line[i] != '"') i++;
                tokens.Add(line[start..i]);
            }
        }
        return tokens;
    }

    // Words = whitespace-separated tokens, further split at ';'. Token-level comparison needs this
    // because the cfgs pack several commands on one line ("rate 100000; cl_updaterate 100").
    // A whitespace-only token (the launch-options strings contain "\r\n") yields no words.
    public static List<string> Words(IEnumerable<string> tokens)
    {
        var words = new List<string>();
        foreach (var t in tokens)
        {
            int start = -1;
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] == ';' || char.IsWhiteSpace(t[i]))
                {
                    if (start >= 0) { words.Add(t[start..i]); start = -1; }
                }
                else if (start < 0) start = i;
            }
            // Flushes a word that runs to the end of the token, which has no separator after it.
            if (start >= 0) words.Add(t[start..]);
        }
        return words;
    }

    public static bool HasWord(IReadOnlyList<string> words, string command)
    {
        foreach (var w in words)
            if (w.Equals(command, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Every executable statement in `text`: blanks and '//' comments are dropped, ';' is a command
    // separator (quote-aware). Yields the tokenized command and the trimmed raw line it came from.
    public static IEnumerable<(List<string> Tokens, string RawLine)> Statements(string text)
    {
        foreach (var rawUnstripped in text.Split('\n'))
        {
            // Splitting on '\n' and dropping '\r' handles both LF and CRLF files.
            var raw = rawUnstripped.Replace("\r", "").Trim();
            string code = StripComment(raw).Trim();
            if (code.Length == 0) continue;
            foreach (var stmt in SplitStatements(code))
            {
                var tokens = Tokenize(stmt.Trim());
                // RawLine is the whole trimmed line, comment included, so several statements from
                // one line share it.
                if (tokens.Count > 0) yield return (tokens, raw);
            }
        }
    }

    // Alias definitions across one or more texts; a later definition replaces an earlier one.
    // An alias's own body is not resolved.
    public static void CollectAliases(string text, Dictionary<string, string> into)
    {
        foreach (var (tokens, _) in Statements(text))
            if (tokens.Count >= 3 && tokens[0].Equals("alias", StringComparison.OrdinalIgnoreCase))
                into[tokens[1]] = tokens[2];
    }
}
