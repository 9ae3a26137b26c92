// Stand-in for the Godot engine's C# API: files, settings and translations, read and written for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

/// <summary>Godot's text form of values, as config files and project.godot hold them.</summary>
static class VariantText
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only the types below are written; any other throws NotSupportedException, where Godot writes
    /// every Variant type.
    /// </summary>
    public static string Write(Variant value) => value.Obj switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        long l => l.ToString(Inv),
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", Inv) : d.ToString("R", Inv),
        string s => Quote(s),
        StringName n => "&" + Quote(n.ToString()),
        string[] a => "PackedStringArray(" + string.Join(", ", a.Select(Quote)) + ")",
        int[] a => "PackedInt32Array(" + string.Join(", ", a.Select(i => i.ToString(Inv))) + ")",
        Vector2 v => $"Vector2({Num(v.X)}, {Num(v.Y)})",
        Vector2I v => $"Vector2i({v.X}, {v.Y})",
        Rect2 r => $"Rect2({Num(r.Position.X)}, {Num(r.Position.Y)}, {Num(r.Size.X)}, {Num(r.Size.Y)})",
        Color c => $"Color({Num(c.R)}, {Num(c.G)}, {Num(c.B)}, {Num(c.A)})",
        Collections.Array a => "[" + string.Join(", ", a.Select(Write)) + "]",
        Collections.Dictionary d => "{\n" + string.Join(",\n", d.Select(kv => Write(kv.Key) + ": " + Write(kv.Value))) + "\n}",
        var other => throw new NotSupportedException($"Can't write a {other.GetType().Name}"),
    };

    static string Num(float f) => f == MathF.Floor(f) && MathF.Abs(f) < 1e7f ? ((long)f).ToString(Inv) : f.ToString("R", Inv);

    static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>Reads a whole file of [sections] and key=value lines: (section, key) → value.</summary>
    public static List<(string Section, string Key, Variant Value)> ReadFile(string text)
    {
        var result = new List<(string, string, Variant)>();
        var p = new Parser(text);
        string section = "";
        while (true)
        {
            p.SkipSpaceAndComments();
            if (p.AtEnd) break;
            if (p.Peek == '[')
            {
                int end = text.IndexOf(']', p.Pos);
                if (end < 0) throw new FormatException("Unclosed section");
                section = text[(p.Pos + 1)..end];
                p.Pos = end + 1;
                continue;
            }
            int eq = text.IndexOf('=', p.Pos);
            if (eq < 0) throw new FormatException("Expected key=value");
            string key = text[p.Pos..eq].Trim();
            if (key.StartsWith('"')) key = key.Trim('"');
            p.Pos = eq + 1;
            result.Add((section, key, p.Value()));
        }
        return result;
    }

    sealed class Parser(string text)
    {
        public int Pos;
        public bool AtEnd => Pos >= text.Length;
        public char Peek => text[Pos];

        public void SkipSpaceAndComments()
        {
            while (!AtEnd)
            {
                if (char.IsWhiteSpace(Peek)) Pos++;
                else if (Peek == ';' || Peek == '#') { while (!AtEnd && Peek != '\n') Pos++; }
                else break;
            }
        }

        void SkipSpace() { while (!AtEnd && char.IsWhiteSpace(Peek)) Pos++; }

        void Expect(char c)
        {
            SkipSpace();
            if (AtEnd || Peek != c) throw new FormatException($"Expected '{c}' at {Pos}");
            Pos++;
        }

        public Variant Value()
        {
            SkipSpace();
            if (AtEnd) throw new FormatException("Missing value");
            char c = Peek;
            if (c == '"') return String();
            if (c == '&' && Pos + 1 < text.Length && text[Pos + 1] == '"') { Pos++; return String(); }
            if (c == '[')
            {
                Pos++;
                var array = new Collections.Array();
                foreach (var v in List(']')) array.Add(v);
                return Variant.From(array);
            }
            if (c == '{')
            {
                Pos++;
                var dict = new Collections.Dictionary();
                SkipSpace();
                while (!AtEnd && Peek != '}')
                {
                    var key = Value();
                    Expect(':');
                    dict[key] = Value();
                    SkipSpace();
                    if (!AtEnd && Peek == ',') Pos++;
                    SkipSpace();
                }
                Expect('}');
                return dict;
            }
            if (c == '-' || c == '+' || c == '.' || char.IsDigit(c)) return Number();
            int start = Pos;
            while (!AtEnd && (char.IsLetterOrDigit(Peek) || Peek == '_')) Pos++;
            string word = text[start..Pos];
            switch (word)
            {
                case "true": return true;
                case "false": return false;
                case "null": return default;
                case "inf": return Variant.From(double.PositiveInfinity);
            }
            Expect('(');
            if (word == "Object") return Object();
            var args = List(')');
            float F(int i) => (float)Convert.ToDouble(args[i].Obj, Inv);
            // Only these constructors are read, while Godot's parser knows every Variant type. Any
            // other name throws FormatException, which ConfigFile.Load turns into ParseError.
            return word switch
            {
                "PackedStringArray" => args.Select(a => a.AsString()).ToArray(),
                "PackedInt32Array" => args.Select(a => a.AsInt32()).ToArray(),
                "Vector2" => new Vector2(F(0), F(1)),
                "Vector2i" => Variant.From(new Vector2I(args[0].AsInt32(), args[1].AsInt32())),
                "Rect2" => new Rect2(F(0), F(1), F(2), F(3)),
                "Color" => new Color(F(0), F(1), F(2), args.Count > 3 ? F(3) : 1),
                "Array" => Variant.From(new Collections.Array(args)),
                _ => throw new FormatException($"Unknown constructor {word}"),
            };
        }

        List<Variant> List(char close)
        {
            var items = new List<Variant>();
            SkipSpace();
            while (!AtEnd && Peek != close)
            {
                items.Add(Value());
                SkipSpace();
                if (!AtEnd && Peek == ',') Pos++;
                SkipSpace();
            }
            Expect(close);
            return items;
        }

        Variant Object()
        {
            SkipSpace();
            int start = Pos;
            while (!AtEnd && (char.IsLetterOrDigit(Peek) || Peek == '_')) Pos++;
            string type = text[start..Pos];
            var props = new Dictionary<string, Variant>();
            SkipSpace();
            while (!AtEnd && Peek == ',')
            {
                Pos++;
                string name = String().AsString();
                Expect(':');
                props[name] = Value();
                SkipSpace();
            }
            Expect(')');
            // Only InputEventKey is built; any other object class gives a null Variant, where
            // Godot creates the object and sets its properties.
            return type switch
            {
                "InputEventKey" => InputEventKey.FromProperties(props),
                _ => default,
            };
        }

        Variant String()
        {
            Pos++;
            var sb = new StringBuilder();
            while (!AtEnd && Peek != '"')
            {
                char c = text[Pos++];
                if (c == '\\' && !AtEnd)
                {
                    char e = text[Pos++];
                    sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
                }
                else sb.Append(c);
            }
            Pos++;
            return sb.ToString();
        }

        Variant Number()
        {
            int start = Pos;
            Pos++;
            while (!AtEnd && (char.IsDigit(Peek) || Peek is '.' or 'e' or 'E' or '-' or '+')) Pos++;
            string n = text[start..Pos];
            if (long.TryParse(n, NumberStyles.Integer, Inv, out long l)) return l;
            return Variant.From(double.Parse(n, NumberStyles.Float, Inv));
        }
    }
}

public class RefCounted : GodotObject { }

public class ConfigFile : RefCounted
{
    readonly List<(string Section, List<(string Key, Variant Value)> Keys)> _sections = new();

    List<(string Key, Variant Value)>? Find(string section) => _sections.FirstOrDefault(s => s.Section == section).Keys;

    public Error Load(string path)
    {
        _sections.Clear();
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        try
        {
            foreach (var (section, key, value) in VariantText.ReadFile(File.ReadAllText(file))) SetValue(section, key, value);
            return Error.Ok;
        }
        catch (FormatException e)
        {
            GD.PushError($"ConfigFile parse error in {path}: {e.Message}");
            return Error.ParseError;
        }
        catch (IOException) { return Error.FileCantOpen; }
    }

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        foreach (var (section, keys) in _sections)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys) sb.Append(key).Append('=').Append(VariantText.Write(value)).Append('\n');
        }
        try
        {
            string file = ProjectSettings.GlobalizePath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllText(file, sb.ToString());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        var keys = Find(section);
        int i = keys?.FindIndex(k => k.Key == key) ?? -1;
        if (i >= 0) return keys![i].Value;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public void SetValue(string section, string key, Variant value)
    {
        var keys = Find(section);
        if (value.VariantType == Variant.Type.Nil)
        {
            keys?.RemoveAll(k => k.Key == key);
            if (keys is { Count: 0 }) EraseSection(section);
            return;
        }
        if (keys == null) { keys = new(); _sections.Add((section, keys)); }
        int i = keys.FindIndex(k => k.Key == key);
        if (i >= 0) keys[i] = (key, value); else keys.Add((key, value));
    }

    public bool HasSection(string section) => Find(section) != null;
    public bool HasSectionKey(string section, string key) => Find(section)?.Any(k => k.Key == key) ?? false;
    public string[] GetSectionKeys(string section) => Find(section)?.Select(k => k.Key).ToArray() ?? System.Array.Empty<string>();
    /// <summary>
    /// Erasing a section or key that is absent does nothing here; Godot prints an error in that
    /// case.
    /// </summary>
    public void EraseSection(string section) => _sections.RemoveAll(s => s.Section == section);
    public void EraseSectionKey(string section, string key) => Find(section)?.RemoveAll(k => k.Key == key);
}

public class FileAccess : RefCounted
{
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static string GetFileAsString(string path)
    {
        try { return File.ReadAllText(ProjectSettings.GlobalizePath(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    public static ulong GetModifiedTime(string file)
    {
        string real = ProjectSettings.GlobalizePath(file);
        return File.Exists(real) ? (ulong)new DateTimeOffset(File.GetLastWriteTimeUtc(real)).ToUnixTimeSeconds() : 0;
    }
}

public static class ProjectSettings
{
    static string _resRoot = ".";
    static string _userRoot = "user";
    static Dictionary<string, Variant>? _settings;

    /// <summary>Host: the folder res:// stands for, the one holding project.godot.</summary>
    public static string HostResourceRoot { get => _resRoot; set { _resRoot = value; _settings = null; } }
    /// <summary>Host: the folder user:// stands for.</summary>
    public static string HostUserRoot { get => _userRoot; set => _userRoot = value; }

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.GetFullPath(Path.Combine(_resRoot, path[6..]));
        if (path.StartsWith("user://")) return Path.GetFullPath(Path.Combine(_userRoot, path[7..]));
        return path;
    }

    static Dictionary<string, Variant> Settings
    {
        get
        {
            if (_settings != null) return _settings;
            var settings = new Dictionary<string, Variant>();
            string file = Path.Combine(_resRoot, "project.godot");
            if (File.Exists(file))
                foreach (var (section, key, value) in VariantText.ReadFile(File.ReadAllText(file)))
                    settings[section.Length == 0 ? key : section + "/" + key] = value;
            return _settings = settings;
        }
    }

    internal static IEnumerable<KeyValuePair<string, Variant>> All => Settings;

    /// <summary>
    /// Only keys written in project.godot are known here. A setting left at its built-in default
    /// gives defaultValue, where Godot returns the engine's default for it.
    /// </summary>
    public static Variant GetSetting(string name, Variant defaultValue = default) =>
        Settings.TryGetValue(name, out var value) ? value : defaultValue;
}

public static class ResourceLoader
{
    /// <summary>
    /// Godot also has a Replace mode, absent here.
    /// </summary>
    public enum CacheMode { Ignore = 0, Reuse = 1 }

    static readonly Dictionary<string, Resource> Cache = new();

    /// <summary>Loads what a stand-in can read: translations from .po files. Anything else is null.</summary>
    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        lock (Cache)
        {
            if (cacheMode != CacheMode.Ignore && Cache.TryGetValue(path, out var cached)) return cached as T;
            Resource? loaded = path.EndsWith(".po") ? Translation.ReadPo(path) : null;
            if (loaded == null)
            {
                GD.PushError($"Failed loading resource: {path}.");
                return null;
            }
            if (cacheMode != CacheMode.Ignore) Cache[path] = loaded;
            return loaded as T;
        }
    }
}

public class Translation : Resource
{
    internal string Locale = "en";
    internal readonly Dictionary<string, string[]> Messages = new();
    /// <summary>
    /// Every locale uses the English rule here: form 0 for one, form 1 otherwise. Godot's .po
    /// translations take the rule from the file's Plural-Forms header.
    /// </summary>
    internal int PluralIndex(int n) => n != 1 ? 1 : 0;

    /// <summary>A gettext .po file: msgid/msgid_plural/msgstr/msgstr[n], the locale from its header.</summary>
    internal static Translation? ReadPo(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return null;
        var t = new Translation();
        string? id = null, field = null;
        var strs = new SortedDictionary<int, string>();
        void Flush()
        {
            if (id == null) return;
            if (id.Length == 0)
            {
                foreach (var line in (strs.GetValueOrDefault(0) ?? "").Split('\n'))
                    if (line.StartsWith("Language:")) t.Locale = line[9..].Trim();
            }
            else if (strs.Values.Any(s => s.Length > 0)) t.Messages[id] = strs.Values.ToArray();
            id = null;
            strs.Clear();
        }
        static string Unquote(string s)
        {
            s = s.Trim();
            if (s.Length < 2 || s[0] != '"') return "";
            var sb = new StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length - 1)
                {
                    char e = s[++i];
                    sb.Append(e switch { 'n' => '\n', 't' => '\t', _ => e });
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
        int index = 0;
        foreach (var raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith("msgid_plural")) { field = "plural"; continue; }
            if (line.StartsWith("msgid "))
            {
                Flush();
                id = Unquote(line[6..]);
                field = "id";
            }
            else if (line.StartsWith("msgstr"))
            {
                int q = line.IndexOf('"');
                index = line.StartsWith("msgstr[") ? int.Parse(line[7..line.IndexOf(']')], CultureInfo.InvariantCulture) : 0;
                strs[index] = Unquote(line[q..]);
                field = "str";
            }
            else if (line.StartsWith('"'))
            {
                if (field == "id") id += Unquote(line);
                else if (field == "str") strs[index] += Unquote(line);
            }
        }
        Flush();
        return t;
    }
}

public static class TranslationServer
{
    static readonly List<Translation> Translations = new();
    static bool _loaded;

    /// <summary>The engine puts in the translations the project settings list when it starts.</summary>
    static List<Translation> Loaded
    {
        get
        {
            if (_loaded) return Translations;
            _loaded = true;
            foreach (var file in ProjectSettings.GetSetting("internationalization/locale/translations").AsStringArray())
                if (ResourceLoader.Load<Translation>(file) is { } t) Translations.Add(t);
            return Translations;
        }
    }

    public static void AddTranslation(Translation translation) { if (!Loaded.Contains(translation)) Loaded.Add(translation); }
    public static void RemoveTranslation(Translation translation) => Loaded.Remove(translation);

    /// <summary>The machine's locale, as the engine gives it (language_COUNTRY).</summary>
    public static string GetLocale()
    {
        var culture = CultureInfo.CurrentUICulture;
        return culture.Name.Length == 0 ? "en" : culture.Name.Replace('-', '_');
    }

    public static string[] GetLoadedLocales() => Loaded.Select(t => t.Locale).Distinct().ToArray();

    public static int CompareLocales(string localeA, string localeB)
    {
        string a = localeA.Replace('-', '_').ToLowerInvariant(), b = localeB.Replace('-', '_').ToLowerInvariant();
        if (a == b) return 10;
        return a.Split('_')[0] == b.Split('_')[0] ? 5 : 0;
    }

    static Translation? Best(string message)
    {
        string locale = GetLocale();
        string fallback = ProjectSettings.GetSetting("internationalization/locale/fallback", "en").AsString();
        Translation? best = null;
        int score = 0;
        foreach (var t in Loaded)
        {
            if (!t.Messages.ContainsKey(message)) continue;
            int s = CompareLocales(locale, t.Locale);
            if (s > score) (best, score) = (t, s);
        }
        return best ?? Loaded.FirstOrDefault(t => CompareLocales(fallback, t.Locale) > 0 && t.Messages.ContainsKey(message));
    }

    /// <summary>
    /// The context argument is ignored here, where Godot picks the message for that context;
    /// TranslatePlural ignores it the same way.
    /// </summary>
    public static StringName Translate(StringName message, StringName context = null)
    {
        string key = message;
        return Best(key) is { } t ? t.Messages[key][0] : message;
    }

    public static StringName TranslatePlural(StringName message, StringName pluralMessage, int n, StringName context = null)
    {
        string key = message;
        if (Best(key) is { } t)
        {
            var forms = t.Messages[key];
            int i = t.PluralIndex(n);
            if (i < forms.Length && forms[i].Length > 0) return forms[i];
        }
        return n == 1 ? message : pluralMessage;
    }
}
