/*
 * Opens a gate body once every linked puzzle reports active, or overrideState is set, checking
 * each frame in _Process. On entering the tree it casts the linked nodes to IPuzzle and opens
 * quietly if its save flags are already recorded. Opening swaps the sprite textures and disables
 * the collider. With effects on, it also shakes the camera, plays a sound, records the flags and
 * emits GateOpen. Unless onlyOnce is set, it closes again when any link goes inactive.
 */
using Godot;
using System;

public partial class PuzzleGate : StaticBody2D, IPuzzle
{
	[Signal]
	public delegate void GateOpenEventHandler();

	[Export] private Sprite2D[] sprite;
	[Export] private Texture2D[] tex;
	[Export] private Node[] linked;
	[Export] private bool onlyOnce = true;
	[Export] private bool shakeOnCompletion = true;
	[Export] private Godot.Collections.Array<SaveFile.Flags> flags;
	[Export] private CollisionShape2D collider;
	[Export] private AudioStream activeSound;
	[Export] public Node2D[] failsafePoint;
	public bool active {get; set;}
	private IPuzzle[] linkedPuzzles;
	public bool overrideState;

	public override void _EnterTree()
	{
		// Each linked node must implement IPuzzle, or the cast throws.
		linkedPuzzles = new IPuzzle[linked.Length];
		for (int i = 0; i < linked.Length; i++)
		{
			linkedPuzzles[i] = (IPuzzle)linked[i];
		}

		if (flags?.Count > 0 && SaveFile.HasFlags(flags))
		{
			// Passing false skips the shake, sound, flag writes and signal.
			Active(false);
		}

		CollisionLayer = 524289;
	}

	public void Active(bool doEffects = true)
	{
		active = true;
		foreach (Sprite2D gateSprite in sprite)
		{
			// With fewer than two textures, the sprites are cleared instead.
			gateSprite.Texture = tex?.Length > 1 ? tex[1] : null;
		}

		collider?.SetDeferred(CollisionShape2D.PropertyName.Disabled, true);

		if (doEffects)
		{
			if (shakeOnCompletion)
			{
				CameraController.Shake(15f, 2f);
			}
			
			if (activeSound != null)
			{
				Audio.PlaySound(activeSound, 1.0f);
			}

			if (flags?.Count > 0)
			{
				for (int i = 0; i < flags.Count; i++)
				{
					SaveFile.AddFlag(flags[i]);
				}
			}
			
			EmitSignal(SignalName.GateOpen);
		}
	}

	public void Deactivate()
	{
		active = false;
		collider?.SetDeferred(CollisionShape2D.PropertyName.Disabled, false);
		for (int i = 0; i < sprite.Length; i++)
		{
			sprite[i].Texture = tex[0];
		}

		Player.instance.CallDeferred(Player.MethodName.DelayedPartyMoveSlide);
	}

	public override void _Process(double delta)
	{
		if (!active)
		{
			if (CheckLinked() || overrideState)
			{
				Active();
			}
		}
		else
		{
			if (!onlyOnce)
			{
				if (!CheckLinked() && !overrideState)
				{
					Deactivate();
				}
			}
		}
	}

	private bool CheckLinked()
	{
		// An empty list returns true, so a gate with no links opens on its first frame; null
		// entries count as inactive.
		for (int i = 0; i < linkedPuzzles.Length; i++)
		{
			if (linkedPuzzles[i] == null || !linkedPuzzles[i].active)
			{
				return false;
			}
		}

		return true;
	}
}
