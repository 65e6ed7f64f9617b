/*
 * Plays a sound with a cooldown. For interact triggers, Do plays only once the cooldown has
 * expired and Tick counts it down. For other triggers, Do counts down and replays on expiry.
 */
using Godot;
using Godot.Collections;
using static Audio;

[GlobalClass]
public partial class PlaySound : IBehaviour
{
	[Export] AudioStream sound;
	[Export] float cooldown = 10;
	[Export] bool stopMovement = true;

	float cd;

	public override void Do()
	{
		if (trigger is Triggers.Interact)
		{
			if (cd <= 0)
			{
				Play();
			}
		}
		else
		{
			// Non-interact triggers count down here because Tick only decrements for interact
			// triggers.
			if (cd > 0) cd -= Main.deltaTime;
			else Play();
		}

		// Runs on every Do, played or not, and is deferred.
		Player.instance.SetDeferred(Player.PropertyName.canInput, true);
	}

	public override void Tick()
	{
		if (trigger is Triggers.Interact && cd > 0)
		{
			cd -= Main.deltaTime;
		}
	}

	void Play()
	{
		Audio.PlaySound(sound);
		cd = cooldown;
		if (stopMovement) parent.StopMoving();
		// Increments a save value each time a WardenHelper plays.
		if (parent.id == Entity.IDs.WardenHelper) SaveFile.current.values[16]++;
	}
}
