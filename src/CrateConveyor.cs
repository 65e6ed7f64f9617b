/*
 * Moves the player with a conveyor while they stand in its area, and knocks the party down to the
 * marker's height when a crate collider touches them. The signal handlers hooked up in _EnterTree
 * set or clear Player.instance.onPlatform. _Process reads that value to push the controlled body
 * each frame. A hit clears it and starts Falling as the current event. Stop toggles running and
 * the crates' looping.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

[GlobalClass]
public partial class CrateConveyor : Node2D
{
	[Export] private Vector2 speed = Vector2.Down;
	[Export] private AnimationPlayer[] crates;
	[Export] private Area2D[] colliders;
	[Export] private Area2D conveyors;
	[Export] private bool running = true;
	[Export] private Node2D marker;
	private int hits;
	
	public override void _EnterTree()
	{
		for (int i = 0; i < colliders.Length; i++)
			colliders[i].BodyEntered += PlayerHit; 
		conveyors.BodyEntered += PlayerInside; 
		conveyors.BodyExited += PlayerOutside; 
	}
	
	public override void _Process(double delta)
	{
		if (running && Player.instance.onPlatform == this)
		{
			// The default speed of Vector2.Down moves the body down by Main.deltaTime units each
			// frame.
			Player.instance.controlling.GlobalPosition += speed * Main.deltaTime;
			Player.instance.AddFollowerStep(backwards: false);
		}
	}
	
	public void PlayerHit(Node other)
	{
		if (other == Player.instance?.controlling)
		{
			// Falling starts only if no event is already held in Main.inEvent, but hits still
			// counts every contact.
			Main.inEvent ??= Coroutine.Start(Falling());
			hits++;
			// Only on exactly the fourth hit do the crate animations drop to 0.8 of their speed,
			// so later hits don't slow them further.
			if (hits == 4)
			{
				for (int i = 0; i < crates.Length; i++)
				{
					crates[i].SpeedScale *= 0.8f;
				}
			}
		}
	}

	private void PlayerInside(Node other)
	{
		if (other == Player.instance?.controlling)
			Player.instance.onPlatform = this;
	}
	
	private void PlayerOutside(Node other)
	{
		// The platform is cleared only if it is this conveyor, so leaving one conveyor doesn't
		// undo entering another.
		if (other == Player.instance?.controlling && Player.instance.onPlatform == this)
			Player.instance.onPlatform = null;
	}
	
	private IEnumerator Falling()
	{
		if (Player.instance.onPlatform == this)
			Player.instance.onPlatform = null;
		Audio.PlaySound("snd_grab.wav");
		Audio.PlaySound("snd_fall2.wav");
		Party.StopMoving(true);
		yield return null;
		Party.UpdateAnim("Hurt");
		// The landing X is random within 20 units either side of the player, and Y comes from
		// marker.
		float x = Player.instance.controlling.GlobalPosition.X + Main.RandomRange(-20, 20);
		Vector2 from = Player.instance.controlling.GlobalPosition;
		Vector2 to = new Vector2(x, marker.GlobalPosition.Y);
		// The control point sits midway in X and 40 above the start, so the path arcs upward
		// before dropping.
		Vector2 control = new Vector2(Mathf.Lerp(from.X, to.X, 0.5f), from.Y - 40);
		Party.UpdateFollowerEntities();
		Coroutine coroutine = null;
		// Each active member gets its own move with a last argument of 30, 40, 50 and so on, and
		// only the last member's coroutine is kept and awaited.
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
			coroutine = Coroutine.Start(CommonEvents.BeizierMove(Party.party[SaveFile.current.activeParty[i]].oEntity, from, control, to, 30 + 10 * i));
		while (!coroutine.done)
			yield return null;
		Party.UpdateAnim();
		Player.instance.ResetFollowStep();
	}
	
	public void Stop()
	{
		Audio.PlaySound("snd_switchpull_n.wav");
		running = !running;
		for (int i = 0; i < crates.Length; i++)
		{
			// Stopping only turns off looping, so each crate finishes its current pass, while
			// restarting replays the animation and loops it again.
			if (!running)
				crates[i].GetAnimation(crates[i].CurrentAnimation).LoopMode = Animation.LoopModeEnum.None;
			else {
				crates[i].Play("new_animation");
				crates[i].GetAnimation(crates[i].CurrentAnimation).LoopMode = Animation.LoopModeEnum.Linear;
			}
		}
		Player.instance.canInput = true;
	}
}
