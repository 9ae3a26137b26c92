using System.Linq;

namespace BrateTor.Game.UI;

/// <summary>
/// The toolbar's resources column, and choosing what a hotbar slot holds.
/// </summary>
public partial class Toolbar
{
    /// <summary>The resources key's column: a key per site tool, shown while one of them is in hand.</summary>
    private KeyColumn SiteColumn()
    {
        var c = Controller;
        // A site tool whose Done reason is set is greyed, with that reason for tip.
        return new KeyColumn(t => SiteTools.Contains(t), null, [.. SiteTools.Select(t => new ColumnKey(ToolIcons.Of(t), () => Tools.Done(t, c.Mirror),
            Strings.Get("tools.group_key", ("name", Tools.Label(t)), ("cost", Tools.CostLabel(t, c.Mirror.Tuning, 1)), ("hint", Tools.Hint(t))),
            () => c.Tool == t, () => c.SetToolInGroup(t), side => ToolIcons.PictureSoon(t, 0, side),
            done => new ToolTipOf(t, 0, c.Mirror.Tuning, done ?? Tools.Hint(t), false)))]);
    }

    /// <summary>Opens the build panel to choose what hotbar slot <paramref name="slot"/> holds, offering the tool in hand.</summary>
    private void ChooseSlot(int slot)
    {
        // The set picker closes, so only the build panel stands above the hotbar.
        ClosePanels();
        var title = Strings.Get("tools.build.assign", ("set", SetNumber(Hotbar.RowSet(slot / Hotbar.RowSlots))), ("slot", slot % Hotbar.RowSlots + 1));
        // The tool in hand is offered for the slot; with nothing in hand there is nothing to reuse.
        Slot? current = Controller.Tool == Tool.None ? null : Controller.Current;
        Build.OpenToAssign(slot, title, current, Hotbar.At(slot) != null);
    }
}
