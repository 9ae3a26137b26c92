// Stand-in for the Godot engine's C# API: buttons, ranges, text fields, lists and dialogs, with their state and
// signals (as C# events) for real. Members marked "Host:" are not the engine's: they do what a person's choice
// in the engine's own popups and lists would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

/// <summary>
/// Keeps each control's state and raises its signals as C# events; a comment marks each member
/// below that does less than Godot's or differs from it.
/// </summary>
public class ButtonGroup : Resource
{
    internal readonly List<BaseButton> Buttons = new();
}

public class BaseButton : Control
{
    bool _pressed, _pressing;
    ButtonGroup? _group;

    public BaseButton() => FocusMode = FocusModeEnum.All;

    public event Action Pressed;
    public delegate void ToggledEventHandler(bool toggledOn);
    public event ToggledEventHandler Toggled;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    public ButtonGroup ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    /// <summary>Setting it on a toggle button emits Toggled and lets the rest of its group go.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            if (value) UnpressGroup();
            Toggled?.Invoke(value);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (!ToggleMode) return;
        _pressed = pressed;
    }

    void UnpressGroup()
    {
        if (_group == null) return;
        foreach (var other in _group.Buttons.ToList()) if (other != this) other.ButtonPressed = false;
    }

    public bool IsHovered() => GetViewport()?.GuiGetHoveredControl() == this;

    /// <summary>What a click (or ui_accept on the focused button) does.</summary>
    internal void Activate()
    {
        if (Disabled) return;
        if (ToggleMode)
        {
            if (_pressed && _group != null) return;
            ButtonPressed = !_pressed;
        }
        Pressed?.Invoke();
    }

    internal override void EngineGuiInput(InputEvent e)
    {
        if (Disabled) return;
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            if (mb.Pressed) _pressing = true;
            else if (_pressing)
            {
                _pressing = false;
                if (new Rect2(Vector2.Zero, Size).HasPoint(mb.Position)) Activate();
            }
            AcceptEvent();
        }
        else if (e.IsActionPressed("ui_accept") && HasFocus())
        {
            Activate();
            AcceptEvent();
        }
    }
}

public class Button : BaseButton
{
    string _text = "";
    public string Text { get => _text; set { _text = value ?? ""; MarkLayout(); } }
    public Texture2D Icon { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public HorizontalAlignment IconAlignment { get; set; }
    public bool ClipText { get; set; }
    public bool Flat { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

    internal override Vector2 EngineMinimumSize()
    {
        var text = TextSize(_text);
        if (ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming) text.X = 0;
        var icon = Icon?.GetSize() ?? Vector2.Zero;
        var padding = ThemeItem("stylebox", "normal") is StyleBox s ? s.GetMinimumSize() : new Vector2(8, 8);
        return new Vector2(text.X + icon.X, Math.Max(_text.Length > 0 ? text.Y : 0, icon.Y)) + padding + Extra;
    }

    internal virtual Vector2 Extra => Vector2.Zero;
}

public class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
    internal override Vector2 Extra => new(24, 0);
}

public class TextureButton : BaseButton
{
    public enum StretchModeEnum { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }
    public Texture2D TextureNormal { get; set; }
    public bool IgnoreTextureSize { get; set; }
    public StretchModeEnum StretchMode { get; set; }
    internal override Vector2 EngineMinimumSize() => IgnoreTextureSize ? Vector2.Zero : TextureNormal?.GetSize() ?? Vector2.Zero;
}

public class OptionButton : Button
{
    readonly List<(string Label, int Id)> _items = new();
    int _selected = -1;

    public delegate void ItemSelectedEventHandler(long index);
    public event ItemSelectedEventHandler ItemSelected;

    public int Selected => _selected;
    public int ItemCount => _items.Count;
    public string GetItemText(int idx) => _items[idx].Label;

    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id < 0 ? _items.Count : id));
        if (_selected < 0) Select(0);
    }

    public void Select(int idx)
    {
        if (idx < -1 || idx >= _items.Count) return;
        _selected = idx;
        Text = idx < 0 ? "" : _items[idx].Label;
    }

    internal override Vector2 Extra => new(24, 0);

    /// <summary>Host: picks an item from the popup, as a click on it does.</summary>
    public void HostChoose(int index)
    {
        if (Disabled || index < 0 || index >= _items.Count) return;
        Select(index);
        ItemSelected?.Invoke(index);
    }
}

public class Range : Control
{
    double _min, _max = 100, _step = 1, _value;

    public delegate void ValueChangedEventHandler(double value);
    public event ValueChangedEventHandler ValueChanged;

    public double MinValue { get => _min; set { _min = value; _max = Math.Max(_max, _min); Value = _value; } }
    public double MaxValue { get => _max; set { _max = value; _min = Math.Min(_min, _max); Value = _value; } }
    public double Step { get => _step; set { _step = value; Value = _value; } }

    /// <summary>Clamped to the range and snapped to the step; a change emits ValueChanged.</summary>
    public double Value
    {
        get => _value;
        set
        {
            double v = Fit(value);
            if (v == _value) return;
            _value = v;
            ValueChanged?.Invoke(v);
        }
    }

    public void SetValueNoSignal(double value) => _value = Fit(value);

    double Fit(double value)
    {
        if (_step > 0) value = Math.Round((value - _min) / _step) * _step + _min;
        return Math.Clamp(value, _min, _max);
    }
}

public class Slider : Range
{
    public Slider() => FocusMode = FocusModeEnum.All;

    public bool Editable { get; set; } = true;
    public event Action DragStarted;
    public delegate void DragEndedEventHandler(bool valueChanged);
    public event DragEndedEventHandler DragEnded;

    internal override Vector2 EngineMinimumSize() => new(16, 16);

    /// <summary>Host: drags the grabber to a value, as a person does.</summary>
    public void HostSet(double value)
    {
        if (!Editable) return;
        double before = Value;
        DragStarted?.Invoke();
        Value = value;
        DragEnded?.Invoke(Value != before);
    }
}

public class HSlider : Slider { }

public class LineEdit : Control
{
    string _text = "";
    int _maxLength;

    public LineEdit() => FocusMode = FocusModeEnum.All;

    public delegate void TextChangedEventHandler(string newText);
    public event TextChangedEventHandler TextChanged;
    public delegate void TextSubmittedEventHandler(string newText);
    public event TextSubmittedEventHandler TextSubmitted;

    /// <summary>Setting it emits nothing.</summary>
    public string Text
    {
        get => _text;
        set { _text = Limit(value ?? ""); CaretColumn = _text.Length; }
    }

    public int MaxLength { get => _maxLength; set { _maxLength = value; _text = Limit(_text); } }
    public string PlaceholderText { get; set; } = "";
    public int CaretColumn { get; set; }
    public bool ClearButtonEnabled { get; set; }
    public bool KeepEditingOnTextSubmit { get; set; }

    string Limit(string s) => _maxLength > 0 && s.Length > _maxLength ? s[.._maxLength] : s;

    public void Clear()
    {
        _text = "";
        CaretColumn = 0;
        TextChanged?.Invoke(_text);
    }

    /// <summary>
    /// Does nothing in this stub, unlike Godot, which selects the whole text.
    /// </summary>
    public void SelectAll() { }
    public void Edit() => GrabFocus();

    internal override Vector2 EngineMinimumSize() => new(ThemeFontSize() * 4, ThemeFontSize() * 1.4f + 8);

    /// <summary>Typing while focused: characters go in, Backspace takes one out, Enter submits.</summary>
    internal override void EngineGuiInput(InputEvent e)
    {
        // Edits happen only at the end of the text: typed characters are appended and Backspace
        // drops the last one, whatever CaretColumn says, and arrows, Delete and shortcuts do
        // nothing. Godot's LineEdit edits at the caret and handles those keys.
        if (e is not InputEventKey { Pressed: true } key) return;
        if (key.Keycode is Key.Enter or Key.Kpenter) { HostSubmit(); AcceptEvent(); }
        else if (key.Keycode == Key.Backspace) { if (_text.Length > 0) HostType(_text[..^1]); AcceptEvent(); }
        else if (key.Unicode >= 32 && !key.CtrlPressed && !key.AltPressed) { HostType(_text + char.ConvertFromUtf32((int)key.Unicode)); AcceptEvent(); }
    }

    /// <summary>Host: the field now reads this, as typing it would leave it.</summary>
    public void HostType(string text)
    {
        string fitted = Limit(text ?? "");
        if (fitted == _text) return;
        _text = fitted;
        CaretColumn = _text.Length;
        TextChanged?.Invoke(_text);
    }

    /// <summary>Host: Enter in the field.</summary>
    public void HostSubmit() => TextSubmitted?.Invoke(_text);
}

public class Label : Control
{
    string _text = "";
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public string Text { get => _text; set { _text = value ?? ""; MarkLayout(); } }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public bool Uppercase { get; set; }

    internal override Vector2 EngineMinimumSize()
    {
        var size = TextSize(_text);
        if (AutowrapMode != TextServer.AutowrapMode.Off || ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming)
            size.X = 1;
        return size + StyleMinimum("normal");
    }
}

public class RichTextLabel : Control
{
    readonly List<string> _paragraphs = new() { "" };

    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
    public bool BbcodeEnabled { get; set; }
    public bool ScrollActive { get; set; } = true;
    public bool ScrollFollowing { get; set; }
    public bool SelectionEnabled { get; set; }

    public string Text
    {
        get => string.Join("\n", _paragraphs);
        // BBCode tags stay as plain text here even with BbcodeEnabled, whereas Godot parses them
        // when it is on.
        set { Clear(); AddText(value ?? ""); }
    }

    public void AddText(string text)
    {
        var parts = text.Split('\n');
        _paragraphs[^1] += parts[0];
        _paragraphs.AddRange(parts.Skip(1));
    }

    public void Clear() { _paragraphs.Clear(); _paragraphs.Add(""); }
    public int GetParagraphCount() => _paragraphs.Count;

    public bool RemoveParagraph(int paragraph)
    {
        if (paragraph < 0 || paragraph >= _paragraphs.Count) return false;
        _paragraphs.RemoveAt(paragraph);
        if (_paragraphs.Count == 0) _paragraphs.Add("");
        return true;
    }

    /// <summary>
    /// Does nothing in this stub; Godot scrolls so that the line is shown.
    /// </summary>
    public void ScrollToLine(int line) { }
}

public class ItemList : Control
{
    readonly List<(string Text, bool Selectable)> _items = new();
    readonly SortedSet<int> _selected = new();

    public ItemList() => FocusMode = FocusModeEnum.All;

    public delegate void ItemSelectedEventHandler(long index);
    public event ItemSelectedEventHandler ItemSelected;
    public delegate void ItemActivatedEventHandler(long index);
    public event ItemActivatedEventHandler ItemActivated;

    public int ItemCount => _items.Count;
    public string GetItemText(int idx) => _items[idx].Text;

    /// <summary>
    /// The icon is ignored in this stub; Godot shows it with the item's text.
    /// </summary>
    public int AddItem(string text, Texture2D icon = null, bool selectable = true)
    {
        _items.Add((text, selectable));
        return _items.Count - 1;
    }

    public void Clear() { _items.Clear(); _selected.Clear(); }

    public void Select(int idx, bool single = true)
    {
        if (idx < 0 || idx >= _items.Count || !_items[idx].Selectable) return;
        if (single) _selected.Clear();
        _selected.Add(idx);
    }

    public int[] GetSelectedItems() => _selected.ToArray();
    /// <summary>
    /// Does nothing in this stub; Godot scrolls the current item into view.
    /// </summary>
    public void EnsureCurrentIsVisible() { }

    /// <summary>Host: a click on an item (and, with activate, a double click).</summary>
    public void HostChoose(int index, bool activate = false)
    {
        if (index < 0 || index >= _items.Count || !_items[index].Selectable) return;
        GrabFocus();
        Select(index);
        ItemSelected?.Invoke(index);
        if (activate) ItemActivated?.Invoke(index);
    }
}

public class Tree : Control
{
    TreeItem? _root, _selected;

    public Tree() => FocusMode = FocusModeEnum.All;

    public event Action ItemSelected;
    public event Action ItemActivated;

    public bool HideRoot { get; set; }
    public bool AllowSearch { get; set; } = true;

    public TreeItem CreateItem(TreeItem parent = null, int index = -1)
    {
        var item = new TreeItem(this);
        if (parent == null && _root == null) return _root = item;
        var under = parent ?? _root!;
        if (index < 0 || index > under.Children.Count) under.Children.Add(item); else under.Children.Insert(index, item);
        return item;
    }

    public TreeItem GetRoot() => _root;
    public TreeItem GetSelected() => _selected;
    public void Clear() { _root = null; _selected = null; }
    /// <summary>
    /// Does nothing in this stub; Godot scrolls the tree to bring the item into view.
    /// </summary>
    public void ScrollToItem(TreeItem item, bool centerOnItem = false) { }

    internal void SelectItem(TreeItem item)
    {
        _selected = item;
        ItemSelected?.Invoke();
    }

    /// <summary>Host: a double click (or Enter) on the selected item.</summary>
    public void HostActivate() { if (_selected != null) ItemActivated?.Invoke(); }
}

public class TreeItem : GodotObject
{
    readonly Tree _tree;
    readonly Dictionary<int, string> _text = new();
    readonly Dictionary<int, Variant> _meta = new();
    readonly HashSet<int> _unselectable = new();
    internal readonly List<TreeItem> Children = new();

    internal TreeItem(Tree tree) => _tree = tree;

    public void SetText(int column, string text) => _text[column] = text;
    public string GetText(int column) => _text.GetValueOrDefault(column, "");
    public void SetMetadata(int column, Variant meta) => _meta[column] = meta;
    public Variant GetMetadata(int column) => _meta.GetValueOrDefault(column);
    public void SetSelectable(int column, bool selectable) { if (selectable) _unselectable.Remove(column); else _unselectable.Add(column); }
    public Collections.Array<TreeItem> GetChildren() => new(Children);

    public void Select(int column)
    {
        if (_unselectable.Contains(column)) return;
        _tree.SelectItem(this);
    }
}

public class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1);
}

public class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
    public enum StretchModeEnum { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    Texture2D _texture;
    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;

    public Texture2D Texture { get => _texture; set { _texture = value; MarkLayout(); } }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }

    internal override Vector2 EngineMinimumSize() =>
        ExpandMode == ExpandModeEnum.IgnoreSize ? Vector2.Zero : _texture?.GetSize() ?? Vector2.Zero;
}

public class Panel : Control { }

public class Separator : Control
{
    readonly bool _vertical;
    internal Separator(bool vertical) { _vertical = vertical; MouseFilter = MouseFilterEnum.Ignore; }
    internal override Vector2 EngineMinimumSize() => _vertical ? new Vector2(ThemeConstant("separation", 4), 0) : new Vector2(0, ThemeConstant("separation", 4));
}

public class HSeparator : Separator { public HSeparator() : base(false) { } }
public class VSeparator : Separator { public VSeparator() : base(true) { } }

/// <summary>A dialog window: its text, an OK button and (for a confirmation) a Cancel button, as children
/// of its own; it shows when popped up and hides when answered.</summary>
public class AcceptDialog : Window
{
    readonly Label _label = new();
    readonly Button _ok = new() { Text = "OK" };
    internal readonly HBoxContainer Buttons = new() { Alignment = BoxContainer.AlignmentMode.Center };

    public AcceptDialog()
    {
        Visible = false;
        var box = new VBoxContainer();
        box.AddChild(_label);
        box.AddChild(Buttons);
        Buttons.AddChild(_ok);
        AddChild(box, false, InternalMode.Back);
        box.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _ok.Pressed += () => { Hide(); Confirmed?.Invoke(); };
    }

    public event Action Confirmed;
    public event Action Canceled;

    internal void Cancel() { Hide(); Canceled?.Invoke(); }

    public string DialogText { get => _label.Text; set => _label.Text = value; }
    /// <summary>
    /// Only stored here; in Godot it sets whether the dialog's text label wraps.
    /// </summary>
    public bool DialogAutowrap { get; set; }
    public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }
}

public class ConfirmationDialog : AcceptDialog
{
    readonly Button _cancel = new() { Text = "Cancel" };

    public ConfirmationDialog()
    {
        Buttons.AddChild(_cancel);
        _cancel.Pressed += Cancel;
    }

    public Button GetCancelButton() => _cancel;
}

public class FileDialog : ConfirmationDialog
{
    public enum AccessEnum { Resources = 0, Userdata = 1, Filesystem = 2 }
    public enum FileModeEnum { OpenFile = 0, OpenFiles = 1, OpenDir = 2, OpenAny = 3, SaveFile = 4 }

    public delegate void DirSelectedEventHandler(string dir);
    public event DirSelectedEventHandler DirSelected;
    public delegate void FileSelectedEventHandler(string path);
    public event FileSelectedEventHandler FileSelected;

    public AccessEnum Access { get; set; }
    /// <summary>
    /// Defaults to OpenFile here, while Godot's FileDialog defaults to SaveFile.
    /// </summary>
    public FileModeEnum FileMode { get; set; }
    public string CurrentDir { get; set; } = "";
    public string[] Filters { get; set; } = Array.Empty<string>();
    public bool UseNativeDialog { get; set; }

    /// <summary>Host: a person picks this path in the dialog.</summary>
    public void HostChoose(string path)
    {
        Hide();
        // The signal here depends only on whether the path is an existing directory, not on
        // FileMode. In Godot the mode decides, and OpenFiles reports through FilesSelected
        // instead.
        if (Directory.Exists(path)) DirSelected?.Invoke(path);
        else FileSelected?.Invoke(path);
    }
}
