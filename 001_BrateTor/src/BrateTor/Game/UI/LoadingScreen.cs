namespace BrateTor.Game.UI;

using System;
using System.Threading.Tasks;
using Godot;

// While a map loads: a cover over the game that runs the work in the background,
// shows a notice if it takes a moment, and blocks input until it's lifted. `Over`
// is set before the screen is added; with it the cover starts hidden and fades in
// instead of showing the waiting notice.
public partial class LoadingScreen : Node {
	public required Func<object> Work { get; init; }
	public bool Over { get; init; }

	// A load shorter than this finishes before any notice is shown.
	const double LoadingNoticeDelay = 0.2;
	const double CoverFade = 0.25;
	const int CoverLayer = 90;
	double _wait = LoadingNoticeDelay;
	Task<object> _task;
	Control _root;
	LoadingCover _cover;
	Func<bool> _ready;            // set by Cover; the load lifts when this says so
	Tween _coverFade;

	public event Action<object> Done;

	public override void _Ready() {
		var layer = new CanvasLayer { Layer = CoverLayer };
		AddChild(layer);
		_root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
		_root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		layer.AddChild(_root);
		// Over is settled before _Ready, so with it the cover starts hidden.
		_cover = new LoadingCover { Text = Strings.Get("screens.loading"), Visible = !Over };
		_cover.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_root.AddChild(_cover);
		_task = Task.Run(this.Work);
	}

	// Nothing is delivered until the cover lifts, not even an escape that would skip a
	// story, burn a charged tower, or open a confirm nobody can see.
	public override void _Input(InputEvent e) {
		if (e is InputEventKey or InputEventMouseButton or InputEventJoypadButton)
			GetViewport().SetInputAsHandled();
	}

	public override void _Process(double delta) {
		if (_ready is { } ready) {
			if (ready()) Uncover();
			return;
		}
		if ((_wait -= delta) <= 0 && !_cover.NoticeShown) ShowCover();
		var task = _task;
		if (task == null || !task.IsCompleted) return;
		_task = null;
		if (task.IsFaulted) GD.PushError("can't load: " + task.Exception.InnerException?.Message);
		Done?.Invoke(task.IsFaulted ? null : task.Result);
	}

	// Cover the game fully, wait until a frame has been drawn, then ask `make` for the
	// check that says when the cover may lift.
	public async void Cover(Func<Func<bool>> make) {
		_coverFade?.Kill();
		_cover.Modulate = Colors.White;
		_cover.Visible = true;
		_cover.ShowNotice(fade: false);
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		_ready = make();
	}

	// Without `Over` the cover is already up and just shows the waiting notice; with
	// it the hidden cover fades in.
	void ShowCover() {
		if (!Over) {
			_cover.ShowNotice(fade: true);
			return;
		}
		_cover.ShowNotice(fade: false);
		_cover.Modulate = new Color(1, 1, 1, 0);
		_cover.Visible = true;
		_coverFade = CreateTween();
		_coverFade.TweenProperty(_cover, "modulate:a", 1f, CoverFade);
	}

	void Uncover() {
		_ready = null;
		LoadingLines.Started();
		var tween = CreateTween();
		tween.TweenProperty(_root, "modulate:a", 0f, CoverFade);
		tween.TweenCallback(Callable.From(this.QueueFree));
	}
}
