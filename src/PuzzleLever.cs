/*
 * Toggles the lever when the player interacts with it or, unless ignoreWater is set, when a
 * water-tagged area enters, which is destroyed even during cooldown. Each toggle plays a sound,
 * emits LeverPulled and mirrors the sprite.
 */
using Godot;

public partial class PuzzleLever : Area2D, Interacteable
{
	[Signal]
	public delegate void LeverPulledEventHandler();

	[Export] private AudioStream sound;
	[Export] private Sprite2D sprite;
	[Export] private bool ignoreWater;
	private float cd;

	public override void _Ready()
	{
		AreaEntered += OnTriggerEnter;
	}

	public override void _Process(double delta)
	{
		if (cd > 0)
		{
			cd -= Main.deltaTime;
		}
	}

	public void Interact()
	{
		Flip();
		Player.instance.SetDeferred(Player.PropertyName.canInput, true);
	}

	private void OnTriggerEnter(Node other)
	{
		if (other.HasMeta(Enemy.waterTag) && !ignoreWater)
		{
			Flip();
			CommonEvents.DestroyWaterBullet(other);
		}
	}

	private void Flip()
	{
		if (cd > 0) return;

		Audio.PlaySound(sound);
		EmitSignal(SignalName.LeverPulled);
		sprite.FlipH = !sprite.FlipH;

		// Further flips are ignored until _Process counts cd from 10 down to zero.
		cd = 10;
	}
}
