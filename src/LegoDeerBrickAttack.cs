/*
 * Takes the entity of the board's caller, parents it under this node, and steers it toward a point
 * that rotates around the active board at a fixed distance. On a random cooldown it tosses a brick
 * from the entity's head toward the soul's grid-snapped position. Each brick flies along a
 * spinning, rescaling arc with its collider off, then lands flat, lit and solid, and stays under
 * this node. Leaving the tree returns the entity to the battle and restores its z-index and sprite
 * flip.
 */
using Godot;
using System.Collections.Generic;

public partial class LegoDeerBrickAttack : Node
{
	[Export] private PackedScene brick;
	[Export] private AudioStream brickPlaceSound;
	[Export] private AudioStream brickToss;
	[Export] private AudioStreamPlayer gallop;

	private Entity entity;
	private Node2D head;

	/// <summary>
	/// Flight duration of a brick, counted in the same accumulated Main.deltaTime units as its cd.
	/// </summary>
	private const float brickTime = 60;
	private const float distance = 75;

	public class Brick
	{
		public IBullet obj;
		public CollisionShape2D collider;

		public Vector2 target;
		public Vector2 start;
		public float cd;
	}

	private List<Brick> bricks = new();
	private float count;
	/// <summary>
	/// Delay before the first toss. Later gaps are random, from 40 to 70.
	/// </summary>
	private float cd = 15;
	private int bricksTossed;


	private int savedZIndex;

	public override void _Ready()
	{
		entity = BattleDR.current.activeBoard.caller.entity;
		head = (Node2D)entity.extras[0];
		
		savedZIndex = entity.ZIndex;
		entity.ZIndex = 1000;
		entity.Modulate = Main.colorWhite;

		// Deferred so the reparent happens outside the current setup step.
		entity.CallDeferred(Node.MethodName.Reparent, this);
		entity.anim.CallDeferred(AnimationPlayer.MethodName.Play, "Walk");
	}
	
	public override void _Process(double delta)
	{
		count += Main.deltaTime;
		if (cd > 0)
		{
			cd -= Main.deltaTime;
		}
		else
		{
			Audio.PlaySound(brickToss);

			Brick b = new Brick();
			AddChild(b.obj = brick.Instantiate<IBullet>());
			b.obj.GlobalPosition = head.GlobalPosition;
			// Snaps in board-local space to an 8-unit grid, so a local (13, 21) lands at (16, 24).
			b.target = BattleDR.current.activeBoard.ToGlobal(BattleDR.current.activeBoard.ToLocal(BattleDR.current.soul.GlobalPosition).Snapped(8));
			// Each later brick draws above the earlier ones.
			b.obj.ZIndex = bricksTossed;
			
			b.obj.Modulate = Main.colorDark;

			b.start = b.obj.GlobalPosition;
			b.collider = b.obj.GetChild(0).GetChild<CollisionShape2D>(0);
			// The brick cannot hit anything until it lands.
			b.collider.SetDeferred(CollisionShape2D.PropertyName.Disabled, true);

			bricks.Add(b);

			cd = GD.RandRange(40, 70);
			bricksTossed++;
		}

		// Iterates backwards because landed bricks are removed mid-loop.
		for (int i = bricks.Count - 1; i >= 0; i--)
		{
			bricks[i].cd += Main.deltaTime;
			if (bricks[i].cd >= brickTime)
			{
				CameraController.Shake(5, 1);
				Audio.PlaySound(brickPlaceSound);
				bricks[i].collider.SetDeferred(CollisionShape2D.PropertyName.Disabled, false);
				bricks[i].obj.RotationDegrees = 0;
				bricks[i].obj.Modulate = Main.colorWhite;
				bricks[i].obj.GlobalPosition = bricks[i].target;
				// Only stops tracking the brick. Its node stays in place as a solid obstacle.
				bricks.RemoveAt(i);
			}
			else
			{
				float progress = bricks[i].cd / brickTime;
				bricks[i].obj.GlobalPosition = bricks[i].start.Slerp(bricks[i].target, progress);
				bricks[i].obj.RotationDegrees += Main.deltaTime * 20;
				bricks[i].obj.Scale = Vector2.One * (1 + Common.Arc(progress, 0.5f));
			}
		}

		// The orbit point advances one degree per unit of count, and the entity only eases
		// 0.15·deltaTime of the way there each frame.
		entity.GlobalPosition = entity.GlobalPosition.Lerp(BattleDR.current.activeBoard.GlobalPosition + (Vector2.Up * distance).Rotated(Mathf.DegToRad(Main.Repeat(count, 360))), Main.deltaTime * 0.15f); 
		entity.FlipSprite(entity.GlobalPosition.X > BattleDR.current.activeBoard.GlobalPosition.X);
	}

	public override void _ExitTree()
	{
		entity.Reparent(BattleDR.current, true);
		entity.FlipSprite(false);
		entity.ZIndex = savedZIndex;
	}
}
