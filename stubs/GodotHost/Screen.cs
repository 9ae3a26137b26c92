// Stands in for the person's eyes: what is on the screen, read from the tree. A control is found as a person
// finds it: by its text, its tooltip, its placeholder, the label just before it, or else by its class.
using Godot;

namespace GodotHost;

public static class Screen
{
    /// <summary>The nodes of the tree in tree order, as far as they are shown.</summary>
    public static IEnumerable<Node> Shown(Node node)
    {
        if (node is CanvasItem { Visible: false } || node is Window { Visible: false }) yield break;
        yield return node;
        foreach (var child in node.GetChildren(true))
            foreach (var n in Shown(child)) yield return n;
    }

    /// <summary>Whether a node of the class (or one built on it) is in the tree, shown if it can be, and done
    /// coming up where the screen says so (the title's band revealed, the town settled).
    /// A control is up when one of that text, tooltip or label is shown and enabled.</summary>
    public static bool IsUp(Node root, string name) =>
        Shown(root).Any(n => IsA(n, name) && (n is not CanvasItem ci || ci.IsVisibleInTree()) && Settled(n))
        || Shown(root).OfType<Control>().Any(c => c is not BaseButton { Disabled: true } && NamesOf(c).Any(n => Same(n, name)));

    static bool Settled(Node n) =>
        new[] { "IsRevealed", "IsSettled" }.All(name => n.GetType().GetProperty(name) is not { } p || p.GetValue(n) is true);

    public static bool IsA(Node node, string className)
    {
        for (var t = node.GetType(); t != null; t = t.BaseType)
            if (t.Name == className) return true;
        return false;
    }

    /// <summary>The text a control shows, if it shows one.</summary>
    public static string? TextOf(Node node) => node switch
    {
        Button b => b.Text,
        Label l => l.Text,
        LineEdit e => e.Text,
        RichTextLabel r => r.Text,
        _ => null,
    };

    /// <summary>The names a person could call a control by.</summary>
    static IEnumerable<string> NamesOf(Control c)
    {
        if (TextOf(c) is { Length: > 0 } text) yield return text;
        if (c.TooltipText is { Length: > 0 } tip) yield return tip;
        if (c is LineEdit { PlaceholderText: { Length: > 0 } hint }) yield return hint;
        if (c is not Label && c.GetParent() is Node parent && c.GetIndex() > 0
            && parent.GetChild<Node>(c.GetIndex() - 1) is Label { Visible: true, Text: { Length: > 0 } label })
            yield return label;
    }

    /// <summary>Whether a control's name is the one asked for, the name read as `show` prints it: its lines joined with " / ".</summary>
    static bool Same(string a, string b, StringComparison how = StringComparison.OrdinalIgnoreCase) =>
        string.Equals(a.Replace("\n", " / ").Trim(), b.Trim(), how);

    /// <summary>The shown controls that go by that name (or, failing that, are of that class), in tree order.</summary>
    public static List<T> Find<T>(Node root, string name) where T : Control
    {
        var shown = Shown(root).OfType<T>().ToList();
        // Those called so to the letter come before those that differ only in case.
        var named = shown.Where(c => NamesOf(c).Any(n => Same(n, name))).OrderBy(c => !NamesOf(c).Any(n => Same(n, name, StringComparison.Ordinal))).ToList();
        return named.Count > 0 ? named : shown.Where(c => IsA(c, name)).ToList();
    }

    /// <summary>Where a point of a control is on the screen.</summary>
    public static Vector2 ToScreen(Control c, Vector2 local)
    {
        var at = c.GetGlobalTransformWithCanvas() * local;
        for (var n = c.GetParent(); n != null; n = n.GetParent())
            if (n is Window w && n.GetParent() != null) at += (Vector2)w.Position;
        return at;
    }

    /// <summary>The screen as text: each shown control with something to read, in tree order.</summary>
    public static IEnumerable<string> Show(Node root)
    {
        foreach (var n in Shown(root))
        {
            string kind = n.GetType().Name;
            string? line = n switch
            {
                AcceptDialog d => $"{kind}: {d.Title}",
                BaseButton b => Describe(b, TextOf(b)),
                LineEdit e => $"{kind}: {e.Text}" + (e.Text.Length == 0 && e.PlaceholderText.Length > 0 ? $"({e.PlaceholderText})" : ""),
                Godot.Range r => $"{kind}: {r.Value}" + Tip(r),
                ItemList l => $"{kind}: " + string.Join(" | ", Enumerable.Range(0, l.ItemCount)
                    .Select(i => (l.GetSelectedItems().Contains(i) ? "*" : "") + l.GetItemText(i))),
                Godot.Tree t when t.GetRoot() is { } top => $"{kind}: " + string.Join(" | ", Items(top)
                    .Select(i => (i == t.GetSelected() ? "*" : "") + i.GetText(0))),
                Label or RichTextLabel when TextOf(n) is { Length: > 0 } text => $"{kind}: {text}",
                // The map tool's caption beside the pointer: what a click or drag would do, and its cost.
                BrateTor.Game.Render.PreviewLabel { Text: { } caption } p => $"{kind}: {caption}" + (p.Ok ? "" : " [refused]"),
                _ => null,
            };
            if (line == null) continue;
            line = line.Replace("\n", " / ");
            yield return line.Length > 160 ? line[..159] + "…" : line;
        }
    }

    static string Describe(BaseButton b, string? text)
    {
        string line = $"{b.GetType().Name}: {(string.IsNullOrEmpty(text) ? $"({b.TooltipText})" : text)}";
        if (b.ToggleMode && b.ButtonPressed) line += " [on]";
        if (b.Disabled) line += " [off]";
        return line;
    }

    static string Tip(Control c) => c.TooltipText.Length > 0 ? $" ({c.TooltipText})" : "";

    public static IEnumerable<TreeItem> Items(TreeItem item)
    {
        yield return item;
        foreach (var child in item.GetChildren())
            foreach (var i in Items(child)) yield return i;
    }
}
