using Godot;

namespace BrateTor.Game.UI;

/// Warning shown when we're about to render with the CPU rather than the graphics card.
public partial class SoftwareRenderDialog : AcceptDialog
{
    // Adapter names reported by software rasterisers. Seeing one of these means we didn't
    // get the machine's graphics card.
    private static readonly string[] SoftwareNames = ["llvmpipe", "lavapipe", "softpipe", "swiftshader", "swrast", "basic render driver"];

    /// True when the machine we're running on can't draw with its own graphics card —
    /// in which case drawing happens on the CPU, whatever we asked for.
    public static bool Needed()
    {
        // A CPU adapter type settles it; otherwise the adapter name is searched for any of the
        // known names, anywhere in it and ignoring case.
        if (RenderingServer.GetVideoAdapterType() == RenderingDevice.DeviceType.Cpu) return true;
        var name = RenderingServer.GetVideoAdapterName();
        return System.Array.Exists(SoftwareNames, s => name.Contains(s, System.StringComparison.OrdinalIgnoreCase));
    }

    /// Ask whether we should keep going. Calls `next` once the user has answered either
    /// way, so the caller doesn't have to wait around — the dialog frees itself afterwards.
    public static void Show(Node parent, System.Action next)
    {
        var dialog = new SoftwareRenderDialog
        {
            Title = Strings.Get("screens.software.title"),
            Theme = Menu.BuildTheme(),
            DialogText = Strings.Get("screens.software.text"),
            DialogAutowrap = true
        };
        // Both answers lead to the same place
        void Done() { dialog.QueueFree(); next(); }
        dialog.Confirmed += Done;
        // Closing the window counts as cancelling, so that also reaches `next`.
        dialog.Canceled += Done;
        // The dialog has to be in the tree before it can pop up.
        parent.AddChild(dialog);
        // Height 0 lets the dialog size itself to the wrapped text at 460 wide.
        dialog.PopupCentered(new Vector2I(460, 0));
    }
}
