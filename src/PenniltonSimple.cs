/*
 * Moves coin nodes left and, once one passes a limit near the board's left edge, bounces it away
 * along a curve and removes it. PennyCoinLogic is static and keeps no timer of its own, so a
 * caller must run it once per frame with its own list of Coins. Each entry's state lives in its
 * Coins record. bounceTime counts up while the coin bounces, and bounceS, bounceM and bounceE
 * describe the bounce path.
 */
using Godot;
using System.Collections.Generic;

public partial class PenniltonSimple : Node2D
{
	public class Coins
	{
		public Node2D obj;
		public bool bounce;
		public Vector2 bounceS;
		public Vector2 bounceM;
		public Vector2 bounceE;
		public float bounceTime;
	}
	[Export] private Node2D[] coins;
	[Export] private AudioStream sound;
	[Export] private float delay = 50;
	[Export] private float variance = 5;
	[Export] private float spawnX = 200;
	[Export] private float speed = 1;
	[Export] private float bounceTime = 80;
	[Export] private float bounceDistance = 30;
	[Export] private bool weak = false;

	private List<Coins> objs = new();
	private float limit;
	private float cd;


	public override void _EnterTree()
	{
		// Sits 4 units inside the board's left edge; for example, a board 200 wide gives -100 + 4
		// = -96. The coin's local Position.X is compared against it.
		limit = -(BattleDR.current.activeBoard.boardSize.X / 2) + 4;
		cd = delay / 2;
		if (weak)
		{
			RotationDegrees = -90;
		}
	}

	public static void PennyCoinLogic(Node2D parent, in List<Coins> objs, AudioStream sound = null, float bounceTime = 80, float limit = -1, float speed = 1, float bounceDistance = 30)
	{
		//Basically just has no cd
		sound ??= GD.Load<AudioStream>("res://Audio/Sounds/snd_feisty_mooch_coin_grab.wav");
		// -1 means no limit was given, so it is worked out from the board the same way as in
		// _EnterTree.
		if (limit == -1)
		{
			limit = -(BattleDR.current.activeBoard.boardSize.X / 2) + 4;
		}
		// Runs backwards so RemoveAt does not shift an unvisited entry into the current index.
		for (int a = objs.Count - 1; a >= 0; a--)
		{
			if (!GodotObject.IsInstanceValid(objs[a].obj))
			{
				objs.RemoveAt(a);
				continue;
			}
			if (objs[a].bounce)
			{
				// For example, 40 elapsed out of a bounceTime of 80 gives 0.5. At 1 or more the
				// coin is freed.
				float progress = objs[a].bounceTime / bounceTime;
				if (progress >= 1)
				{
					objs[a].obj.QueueFree();
					objs.RemoveAt(a);
				}
				else
				{
					objs[a].obj.Position = Common.Beizier(objs[a].bounceS, objs[a].bounceM, objs[a].bounceE, progress);
					if (progress >= 0.8f)
					{
						// During the last fifth of the bounce, the colour moves a fraction 0.2 ×
						// deltaTime toward clear on each call.
						objs[a].obj.Modulate = objs[a].obj.Modulate.Lerp(Main.colorClear, 0.2f * Main.deltaTime);
					}
					objs[a].bounceTime += Main.deltaTime;
				}
			}
			else
			{
				if (objs[a].obj.Position.X < limit)
				{
					if (sound != null)
					{
						Audio.PlaySound(sound);
					}

					objs[a].bounce = true;
					objs[a].bounceS = objs[a].obj.Position;
					// The control point is the soul's position in the parent's local space, moved
					// right by half the board width.
					objs[a].bounceM = parent.ToLocal(BattleDR.current.soul.GlobalPosition) + Vector2.Right * (BattleDR.current.activeBoard.boardSize.X / 2);
					// The endpoint moves bounceDistance vertically toward the soul's side of the
					// coin.
					if (BattleDR.current.soul.GlobalPosition.Y > objs[a].obj.GlobalPosition.Y)
					{
						objs[a].bounceE = new Vector2(limit, objs[a].obj.Position.Y + bounceDistance);
					}
					else
					{
						objs[a].bounceE = new Vector2(limit, objs[a].obj.Position.Y - bounceDistance);
					}
				}
				else
				{
					objs[a].obj.Position += Vector2.Left * Main.deltaTime * speed;
				}
			}
		}
	}
}
