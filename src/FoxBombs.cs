/*
 * Drops bells from random points above the battle board on a randomized cooldown, and each bell
 * explodes when it reaches the floor. Each bell is a copy of bullets[0] that fades in from clear
 * toward white and falls faster every frame. When a bell passes the floor, copies of bullets[1]
 * and bullets[2] are spawned at its position, the camera shakes, and the bell is freed. The bells
 * and speed lists run in parallel, so they must always be added to and removed from at the same
 * index.
 */
using Godot;
using System.Collections.Generic;

public partial class FoxBombs : Node2D
{
	[Export] private Node2D[] bullets;
	
	[Export] private float cooldown = 45;
	[Export] private float variance;
	[Export] private float height = 20;
	[Export] private float fallSpeed = 0.025f;
	[Export] private AudioStream bellNoise;
	[Export] private AudioStream explosion;
	
	private List<Node2D> bells = new List<Node2D>();
	private List<float> speed = new List<float>();
	private float cd;
	
	/// <summary>
	/// Y level at which a falling bell explodes.
	/// </summary>
	private float floor;

	public override void _EnterTree()
	{
		// If the first enemy is below 60% HP or its spare value is above 50, bells come twice as
		// often, so the default 45 drops to 22.5.
		if(BattleDR.current.enemies[0].HPPercent() < 0.6f || BattleDR.current.enemies[0].spare > 50)
		{
			cooldown *= 0.5f;
		}
		// Five units above the board's bottom edge, since the board is centred on zero and Y grows
		// downward.
		floor = BattleDR.current.activeBoard.boardSize.Y / 2 - 5;
	}
	
	public override void _Process(double delta)
	{
		if(cd <= 0)
		{
			bells.Add((Node2D)bullets[0].Duplicate());
			speed.Add(0);
			// With cooldown 45 and variance 10, the next bell comes after 35 to 55 units of
			// deltaTime.
			cd = cooldown + Main.RandomRange(-variance, variance);
			Audio.PlaySound(bellNoise, 1);
			AddChild(bells[^1]);
			bells[^1].Modulate = Main.colorClear;
			bells[^1].ProcessMode = ProcessModeEnum.Inherit;
			// X stays within 90% of the board's half-width, and Y starts height units above the
			// top edge.
			bells[^1].Position = new Vector2(Main.RandomRange(-BattleDR.current.activeBoard.boardSize.X / 2, BattleDR.current.activeBoard.boardSize.X / 2) * 0.9f, -BattleDR.current.activeBoard.boardSize.Y / 2 - height);
		}
		else
		{
			cd -= Main.deltaTime;
		}

		if(bells.Count > 0)
		{
			// Iterating backwards lets RemoveAt drop an element without skipping the next bell.
			for(int i = bells.Count - 1; i >= 0; i--)
			{
				// Speed grows by fallSpeed each step, so each bell accelerates as it falls.
				speed[i] += fallSpeed * Main.deltaTime;
				bells[i].Position += Vector2.Down * speed[i];
				bells[i].Modulate = bells[i].Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.15f);

				if(bells[i].Position.Y > floor)
				{
					CameraController.Shake(10, 2);
					Audio.PlaySound(explosion, 1);

					Node2D bang = (Node2D)bullets[1].Duplicate();
					AddChild(bang);
					bang.Position = bells[i].Position;
					bang.ProcessMode = ProcessModeEnum.Inherit;

					bang = (Node2D)bullets[2].Duplicate();
					AddChild(bang);
					bang.Position = bells[i].Position;
					bang.ProcessMode = ProcessModeEnum.Inherit;


					bells[i].QueueFree();
					bells.RemoveAt(i);
					speed.RemoveAt(i);
				}
			}
		}
	}
}
