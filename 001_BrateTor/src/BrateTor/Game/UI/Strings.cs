using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace BrateTor.Game.UI;

/// All the text the game shows, looked up in the translation files listed in the project settings,
/// with named placeholders filled in.
public static class Strings
{
    /// The translation files listed in the project settings.
    public static string[] Files => ProjectSettings.GetSetting("internationalization/locale/translations").AsStringArray();

    /// Our own copy of what each of those files currently says, so a reload knows which
    /// translation to take out of the engine before putting the fresh one in.
    private static readonly Dictionary<string, Translation> Live = [];

    /// Put in a fresh copy of the texts, so a file that changed while the game is running
    /// is shown the next time the menu is drawn.
    /// Returns the files that were replaced.
    public static List<string> Reload(IEnumerable<string>? only = null)
    {
        var replaced = new List<string>();
        foreach (var file in only ?? Files)
        {
            // Skip the resource cache, which would hand back the copy already loaded rather than
            // the file as it is now.
            var fresh = ResourceLoader.Load<Translation>(file, cacheMode: ResourceLoader.CacheMode.Ignore);
            if (fresh is null) { GD.PushWarning($"Couldn't read {file}; keeping its old text"); continue; }
            // Before a file's first reload there is no entry here, so the cached copy is looked up
            // to be taken out instead.
            var old = Live.TryGetValue(file, out var previous) ? previous : ResourceLoader.Load<Translation>(file);
            // Taken out before the fresh one goes in, so the old text isn't left alongside it.
            if (old is not null) TranslationServer.RemoveTranslation(old);
            TranslationServer.AddTranslation(fresh);
            Live[file] = fresh;
            replaced.Add(file);
        }
        // Listeners only hear about reloads that replaced something.
        if (replaced.Count > 0) Reloaded?.Invoke();
        return replaced;
    }

    /// Fires after a reload, so screens that drew what they read can draw it again.
    public static event System.Action? Reloaded;

    public static string Get(string key, params (string name, object value)[] args)
    {
        var text = TranslationServer.Translate(key).ToString();
        if (text == key) return $"[{key}]"; // No text under that name: show the name, loudly

        return TextFormat.Fill(text, Culture, args);
    }

    /// The same as Godot's plural lookup, except it shows the name in brackets when there
    /// isn't a text for that amount, just like `Get` does.
    public static string Plural(string key, long n, params (string name, object value)[] args)
    {
        // The plural form lives under the key plus ".plural". With no text, Godot hands back one
        // of the two ids depending on n, so either means missing.
        var plural = key + ".plural";
        // The engine takes an int; larger amounts are clamped, so 5,000,000,000 is looked up as
        // 2,147,483,647.
        var text = TranslationServer.TranslatePlural(key, plural, (int)System.Math.Clamp(n, int.MinValue, int.MaxValue)).ToString();
        return text == key || text == plural ? $"[{key}]" : TextFormat.Fill(text, Culture, args);
    }

    /// Lower-cased the way the current language spells it — matters for the Turkish dotted i.
    public static string Lower(string text) => text.ToLower(Culture);

    /// <summary>
    /// Language only: en-GB and en-US both count.
    /// </summary>
    public static bool English => Culture.TwoLetterISOLanguageName == "en";

    private static CultureInfo _culture = CultureInfo.InvariantCulture;
    private static string? _cultureFor;

    /// How to write numbers in the language that's showing.
    public static CultureInfo Culture {
        get {
            var locale = TranslationServer.GetLocale();
            // _cultureFor starts null, so the first read always works the culture out; after that
            // only a locale change does.
            if (locale == _cultureFor) return _culture;
            _cultureFor = locale;

            // The fallback language, when no loaded language matches
            var match = ProjectSettings.GetSetting("internationalization/locale/fallback", "en").AsString();
            var best = 0;
            foreach (var loaded in TranslationServer.GetLoadedLocales())
            {
                var score = TranslationServer.CompareLocales(locale, loaded);
                // Only a positive score counts as a match, and on a tie the first loaded locale is
                // kept.
                if (score <= best) continue;
                (match, best) = (loaded, score);
            }

            // Drop whatever Godot appends after the language tag
            var name = (best > 0 ? locale : match).Split('@')[0].Replace('_', '-');
            // Godot writes pt_BR where .NET expects pt-BR.
            try { _culture = CultureInfo.GetCultureInfo(name); }
            // Only happens for a language .NET doesn't know
            catch (CultureNotFoundException) { _culture = CultureInfo.InvariantCulture; }
            return _culture;
        }
    }
}
