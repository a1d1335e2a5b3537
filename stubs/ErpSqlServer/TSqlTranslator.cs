// Part of the stand-in for the ERP's SQL Server (tests and local runs only): turns the few T-SQL forms the
// program sends into PostgreSQL. String literals, quoted identifiers and comments are never rewritten.
using System.Text;

namespace ErpSqlServer;

public static class TSqlTranslator
{
    enum K { Ws, Comment, Str, Ident, Word, Num, Punct, Raw }

    sealed record T(K Kind, string Text)
    {
        public bool Is(string word) => Kind == K.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
        public bool IsP(char c) => Kind == K.Punct && Text.Length == 1 && Text[0] == c;
        public bool Blank => Kind is K.Ws or K.Comment;
        // Name without quotes, for comparing identifiers written either way.
        public string Name => Kind == K.Ident ? Text[1..^1].Replace("\"\"", "\"") : Text;
    }

    public static string Translate(string tsql)
    {
        var t = Tokenize(tsql);
        for (int i = 0; i < t.Count; i++)
        {
            var tok = t[i];
            if (tok.Kind is not (K.Word or K.Ident)) continue;
            if ((tok.Text is "N" or "n") && i + 1 < t.Count && t[i + 1].Kind == K.Str) { t.RemoveAt(i); i--; }
            else if (tok.Is("ISNULL") && Next(t, i) is int p && t[p].IsP('(')) t[i] = tok with { Text = "COALESCE" };
            else if (tok.Is("LIKE")) t[i] = tok with { Text = "ILIKE" };
            else if (tok.Is("NVARCHAR")) t[i] = tok with { Text = "varchar" };
            else if (tok.Is("NCHAR")) t[i] = tok with { Text = "char" };
            else if (tok.Name.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)
                     && Next(t, i) is int dot && t[dot].IsP('.') && Next(t, dot) is int c
                     && t[c].Name.Equals("COLUMNS", StringComparison.OrdinalIgnoreCase))
            {
                t.RemoveRange(i, c - i + 1);
                t.Insert(i, new T(K.Raw, "sys.information_schema_columns"));
            }
            else if (tok.Is("GRANT") && Next(t, i) is int e && (t[e].Is("EXECUTE") || t[e].Is("EXEC"))
                     && Next(t, e) is int on && t[on].Is("ON") && Next(t, on) is int obj
                     && !(t[obj].Is("FUNCTION") || t[obj].Is("PROCEDURE") || t[obj].Is("SCHEMA")))
            {
                t[e] = new T(K.Word, "EXECUTE");
                t.Insert(obj, new T(K.Raw, "FUNCTION "));
            }
        }
        // Right to left, so an inner CONVERT / SELECT TOP is done before the one enclosing it.
        for (int i = t.Count - 1; i >= 0; i--)
        {
            if (t[i].Is("CONVERT")) Convert(t, i);
            else if (t[i].Is("SELECT")) Top(t, i);
        }
        var sb = new StringBuilder();
        foreach (var tok in t) sb.Append(tok.Text);
        return sb.ToString();
    }

    // CONVERT(type, x [, style]): style 120 on a char type gives 'yyyy-mm-dd hh:mi:ss' cut to the length; else a CAST.
    static void Convert(List<T> t, int i)
    {
        if (Next(t, i) is not int open || !t[open].IsP('(') || Close(t, open) is not int close) return;
        var args = new List<string>();
        var cur = new StringBuilder();
        int depth = 0;
        for (int j = open + 1; j < close; j++)
        {
            if (t[j].IsP('(')) depth++;
            else if (t[j].IsP(')')) depth--;
            if (depth == 0 && t[j].IsP(',')) { args.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(t[j].Text);
        }
        args.Add(cur.ToString().Trim());
        if (args.Count < 2) return;
        string type = args[0], x = args[1], text;
        var lower = type.ToLowerInvariant();
        // Only style 120 on a char or varchar type is honoured; any other style is dropped into a
        // plain CAST, unlike SQL Server, where the style code chooses the output format.
        if (args.Count == 3 && args[2] == "120" && (lower.StartsWith("char") || lower.StartsWith("varchar")))
        {
            var paren = type.IndexOf('(');
            var len = paren < 0 ? null : type[(paren + 1)..type.IndexOf(')')].Trim();
            text = $"to_char({x}, 'YYYY-MM-DD HH24:MI:SS')";
            if (len != null) text = $"left({text}, {len})";
        }
        else text = $"CAST({x} AS {type})";
        t.RemoveRange(i, close - i + 1);
        t.Insert(i, new T(K.Raw, text));
    }

    // SELECT [DISTINCT|ALL] TOP (n) ...  ->  SELECT [DISTINCT|ALL] ... LIMIT n, at the end of that statement.
    static void Top(List<T> t, int sel)
    {
        if (Next(t, sel) is not int top) return;
        if (t[top].Is("DISTINCT") || t[top].Is("ALL")) { if (Next(t, top) is int n2) top = n2; else return; }
        if (!t[top].Is("TOP") || Next(t, top) is not int arg) return;
        string limit;
        int last;
        if (t[arg].IsP('('))
        {
            if (Close(t, arg) is not int close) return;
            limit = string.Concat(t.GetRange(arg + 1, close - arg - 1).Select(x => x.Text)).Trim();
            if (!limit.All(char.IsDigit)) limit = $"({limit})";
            last = close;
        }
        else if (t[arg].Kind is K.Num or K.Word) { limit = t[arg].Text; last = arg; }
        else return;
        while (last + 1 < t.Count && t[last + 1].Kind == K.Ws) last++;
        t.RemoveRange(top, last - top + 1);
        // The statement ends at an unmatched ')', a ';' at its own level, or the end of the text.
        int end = t.Count, depth = 0;
        for (int j = sel; j < t.Count; j++)
        {
            if (t[j].IsP('(')) depth++;
            else if (t[j].IsP(')') && --depth < 0 || depth == 0 && t[j].IsP(';')) { end = j; break; }
        }
        while (end > sel && t[end - 1].Blank) end--;
        t.Insert(end, new T(K.Raw, " LIMIT " + limit));
    }

    static int? Next(List<T> t, int i)
    {
        for (int j = i + 1; j < t.Count; j++) if (!t[j].Blank) return j;
        return null;
    }

    static int? Close(List<T> t, int open)
    {
        int depth = 0;
        for (int j = open; j < t.Count; j++)
        {
            if (t[j].IsP('(')) depth++;
            else if (t[j].IsP(')') && --depth == 0) return j;
        }
        return null;
    }

    static List<T> Tokenize(string s)
    {
        var list = new List<T>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int st = i;
            if (char.IsWhiteSpace(c)) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; list.Add(new T(K.Ws, s[st..i])); }
            else if (c == '-' && At(s, i + 1, '-')) { while (i < s.Length && s[i] != '\n') i++; list.Add(new T(K.Comment, s[st..i])); }
            else if (c == '/' && At(s, i + 1, '*'))
            {
                var e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? s.Length : e + 2;
                list.Add(new T(K.Comment, s[st..i]));
            }
            else if (c is '\'' or '"')
            {
                i++;
                while (i < s.Length && (s[i] != c || At(s, i + 1, c) && ++i > 0)) i++;
                i = Math.Min(i + 1, s.Length);
                list.Add(new T(c == '\'' ? K.Str : K.Ident, s[st..i]));
            }
            else if (c == '[')
            {
                var name = new StringBuilder();
                i++;
                while (i < s.Length && (s[i] != ']' || At(s, i + 1, ']') && ++i > 0)) name.Append(s[i++]);
                i = Math.Min(i + 1, s.Length);
                list.Add(new T(K.Ident, "\"" + name.ToString().Replace("\"", "\"\"") + "\""));
            }
            else if (char.IsLetter(c) || c is '_' or '@' or '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                list.Add(new T(K.Word, s[st..i]));
            }
            else if (char.IsDigit(c)) { while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++; list.Add(new T(K.Num, s[st..i])); }
            else { i++; list.Add(new T(K.Punct, s[st..i])); }
        }
        return list;
    }

    static bool At(string s, int i, char c) => i < s.Length && s[i] == c;
}
