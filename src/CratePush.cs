/*
 * A pushable crate that slides one 20-unit step away from the player when interacted with, unless
 * a raycast from one of its tiles hits something. Interact picks the direction and starts Push,
 * unless a push is still running. Push emits StartPush and EndPush around the slide and gives
 * input back to the player at its end. Reset moves the crate back to the position saved in _Ready.
 */
using Godot;
using Godot.Collections;
using System.Collections;
using System.Collections.Generic;

[GlobalClass]
public partial class CratePush : AnimatableBody2D, Interacteable
{
	[Signal] public delegate void StartPushEventHandler();
	[Signal] public delegate void EndPushEventHandler();
	[Export] private Array<Vector2I> tiles = [Vector2I.Zero];
	public Vector2 start;
	private Coroutine pushing;
	[Export] private AudioStream pushSound;
	[Export] private Vector2 fix = Vector2.Zero;
	[Export] private CollisionShape2D collider;
	private static List<Vector2> possible = new List<Vector2>{
		Vector2.Up, Vector2.Left, Vector2.Down, Vector2.Right
	};
	
	public override void _Ready()
	{
		start = GlobalPosition;
	}
	
	public void Interact()
	{
		if (pushing == null || pushing.done)
		{
			if (Player.entity.singleDirection)
				pushing = Coroutine.Start(Push(((Node2D)Player.instance.controlling).GlobalPosition.DirectionTo(GlobalPosition).Snapped(Vector2.One)));
			else pushing = Coroutine.Start(Push(Entity.dirVectors[Player.entity.direction]));
		}
		else Player.instance.canInput = true;
	}
	
	private IEnumerator Push(Vector2 direction)
	{
		if (possible.Contains(direction))
		{
			bool canPush = true;
			Vector2 from = GlobalPosition;
			Vector2 to = from + direction * 20;
			for (int i = 0; i < tiles.Count; i++)
			{
				// Tiles are 20-unit cell offsets from the crate, so (1, 0) checks the cell 20
				// units to the right.
				Vector2 tilePos = GlobalPosition + (Vector2)(tiles[i] * 20);
				Vector2 tileAhead = tilePos + direction * 20;
				if (Common.DoRaycast(tilePos, tileAhead) != null)
				{
					canPush = false;
					break;
				}
			}
			if (canPush)
			{
				EmitSignal(SignalName.StartPush);
				if (pushSound != null)
					Audio.PlaySound(pushSound);
				Player.instance.controlling.StopMoving();
				// The push counter climbs by deltaTime up to 20, and the crate lerps by push / 20
				// of the way.
				for (float push = 0; push < 20; push += Main.deltaTime)
				{
					GlobalPosition = from.Lerp(to, push / 20);
					yield return null;
				}
				// The end position is snapped to a 10-unit grid plus fix, so lerp error doesn't
				// build up over repeated pushes.
				GlobalPosition = to.Snapped(Vector2.One * 10).Round() + fix;
				ForceUpdateTransform();
				yield return null;
				EmitSignal(SignalName.EndPush);
			}
		}
		Player.instance.canInput = true;
	}

	public void Reset()
	{
		GlobalPosition = start;
		ForceUpdateTransform();
	}
}
