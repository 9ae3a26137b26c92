using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Smoke rising off staffed buildings, drawn on its own layer above the structures it comes from.
/// The puffs rise worldmap-up and drift downwind, growing as they fade. The number of puffs scales
/// with the share of a building's jobs that are filled, so an idle plant gives off no smoke.
///
/// The motion is deterministic: a puff's age and slot are functions of the clock alone.
/// Processing only runs while anything is smoking.
/// </summary>
public partial class SmokeLayer : Node2D
{
	public readonly record struct Stack(Vector2 At, float Radius, int Anchor, int Jobs, int Seed);

	private const int Puffs = 10;
	private const float RiseSeconds = 6;
	private const float Rise = 46;
	private const float Drift = 40;
	private const float StartSize = 0.8f;
	private const float EndSize = 3.2f;
	private const float Alpha = 0.32f;

	// Wind direction in the worldmap plane, projected for the camera turn in Show.
	internal static readonly Vector2 Wind = new Vector2(1, -0.35f).Normalized();

	private static readonly Color Lit = new(0.88f, 0.87f, 0.85f, 1);
	private static readonly Color Shade = new(0.62f, 0.62f, 0.64f, 1);

	private Stack[] _stacks = [];
	private Mirror? _mirror;
	private Vector2 _wind;

	public void Show(IReadOnlyList<Stack> stacks, Mirror mirror, Iso iso)
	{
		_stacks = stacks.ToArray();
		_mirror = mirror;
		// Projecting two points and subtracting cancels the projection's translation.
		_wind = (iso.Project(Wind) - iso.Project(Vector2.Zero)).Normalized();
		// Per-frame redraws run only while there is something to smoke.
		SetProcess(_stacks.Length > 0);
		QueueRedraw();
	}

	public override void _Process(double delta)
	{
		if (IsVisibleInTree()) QueueRedraw();
	}

	public override void _Draw()
	{
		if (_mirror is not { } m || _stacks.Length == 0) return;
		double time = Time.GetTicksMsec() / 1000.0;
		var view = GetCanvasTransform().AffineInverse() * GetViewportRect();
		// The margin keeps puffs from stacks just off screen, which rise or drift into view.
		var spawn = view.Grow(106);
		foreach ((var at, float radius, int anchor, int jobs, int seed) in _stacks)
		{
			if (!spawn.HasPoint(at) || jobs <= 0) continue;
			// For example, 3 workers for 8 jobs gives 0.375 and Round(3.75) gives 4 puffs.
			float loading = Math.Clamp((m.Commutes.GetValueOrDefault(anchor)).Workers / (float)jobs, 0, 1);
			float count = Mathf.Round(Puffs * loading);
			if (count == 0) continue;

			// One puff is born every RiseSeconds / Puffs = 0.6 s. The seed shifts each stack's
			// phase so neighbours don't puff in step.
			double progress = time / RiseSeconds * Puffs + seed * 2.9;
			long last = (long)Math.Floor(progress);
			float fraction = (float)(progress - last);
			// The oldest is drawn first, so younger puffs land on top.
			for (int index = Puffs - 1; index >= 0; index--)
			{
				// Keep count of the Puffs ring slots, spread evenly round the ring.
				int slot = (int)((last - index) % Puffs + Puffs) % Puffs;
				// With count 4, only slots 2, 4, 7 and 9 pass.
				if ((slot + 1) * (int)count / Puffs == slot * (int)count / Puffs) continue;
				// last - index is the puff's birth number, so its sway phase stays fixed for its
				// whole life.
				DrawPuff(new(at, radius, anchor, jobs, seed), (fraction + index) / Puffs, (int)((last - index) & 255));
			}
		}
	}

	private void DrawPuff(Stack s, float age, int slot)
	{
		// Eases out: age 0.5 has already risen 0.75 of the way.
		float rise = 1 - (1 - age) * (1 - age);
		float lateral = Mathf.Sin(age * 5 + slot * 1.9f + s.Seed) * s.Radius * 0.4f * age;
		// Drift grows with age squared, so the plume bends further downwind as it climbs.
		var center = s.At + new Vector2(0, -Rise * rise) + _wind * (Drift * age * age) + new Vector2(lateral, 0);
		float size = s.Radius * (StartSize + (EndSize - StartSize) * rise);
		// Fades in over the first eighth of life, then linearly to zero at age 1.
		float alpha = Alpha * Mathf.Min(1, age * 8) * (1 - age);
		// The shaded dot sits down-right and is drawn first, so the lit dots overlap it.
		Dot(center + new Vector2(0.3f, 0.25f) * size, size * 0.75f, Shade, alpha);
		Dot(center + new Vector2(-0.3f, -0.2f) * size, size * 0.7f, Lit, alpha);
		Dot(center, size * 0.6f, Lit, alpha);
	}

	private void Dot(Vector2 at, float size, Color color, float alpha)
	{
		color.A = alpha;
		DrawCircle(at, size, color);
	}
}
