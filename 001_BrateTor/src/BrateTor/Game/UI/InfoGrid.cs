/*
 * Shows name/value pairs in two columns, keeping a pool of label pairs that only grows; each
 * SetRows call adds pairs when short, then fills and shows the first ones and hides the rest.
 */
using System.Collections.Generic;
using Godot;

namespace BrateTor.Game.UI;

/// <summary>A two-column label/value table that reuses its rows and hides the ones it does not need.</summary>
public partial class InfoGrid : GridContainer
{
    private readonly List<(Label name, Label value)> _rows = new();

    public override void _Ready()
    {
        Columns = 2;
        AddThemeConstantOverride("h_separation", 16);
    }

    public void SetRows(IReadOnlyList<(string name, string value)> rows)
    {
        while (_rows.Count < rows.Count)
        {
            Label n = new();
            Label v = new()
            {
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            AddChild(n); AddChild(v);
            _rows.Add((n, v));
        }
        for (int i = 0; i < _rows.Count; i++)
        {
            (Label n, Label v) = _rows[i];
            // With five pooled pairs and three rows given, pairs 0 to 2 are filled and shown,
            // while 3 and 4 are hidden but kept for reuse.
            bool on = i < rows.Count;
            n.Visible = v.Visible = on;
            if (on) { n.Text = rows[i].name; v.Text = rows[i].value; }
        }
    }
}
