using Godot;

namespace BrateTor.Game.UI;

/// <summary>
/// The window that picks what to treat as the music: one folder, or one zipped collection.
/// </summary>
/// <remarks>
/// The dialog accepts either a directory or a file, so one picker serves both. It opens in the folder already
/// set, or beside the file already set, and otherwise in the user's home. Cancelling keeps what was set rather
/// than clearing it.
/// </remarks>
public static class MusicFolderDialog
{
    private static string UserHome => System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

    public static void Open(Node parent)
    {
        // OpenAny lets the user pick either a folder or a file. The zip filter only limits which
        // files are listed.
        var dialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenAny,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
            Title = Strings.Get("screens.settings.music.pick"),
            Filters = ["*.zip"],
        };
        var current = Settings.MusicFolder;
        // An existing folder opens as it is, and an existing file opens at its directory. A path
        // with no directory part, or a setting that no longer exists, falls back to home.
        dialog.CurrentDir = current != "" && System.IO.Directory.Exists(current)
            ? current
            : current != "" && System.IO.File.Exists(current)
                ? System.IO.Path.GetDirectoryName(current) is { Length: > 0 } dir ? dir : UserHome
                : UserHome;
        dialog.DirSelected += path =>
        {
            Settings.MusicFolder = path;
            dialog.QueueFree();
        };
        dialog.FileSelected += path =>
        {
            Settings.MusicFolder = path;
            dialog.QueueFree();
        };
        // Cancelling only closes the window; the music setting is left as it was.
        dialog.Canceled += dialog.QueueFree;
        parent.AddChild(dialog);
        dialog.PopupCenteredRatio(0.6f);
    }
}
