/*
 * Drops pancakes from a point into one of three columns, left, middle or right, every 20 to 50
 * time units. Each falls one unit per time unit and lands once its local Y passes 95 minus 8 per
 * pancake already landed in that column, so columns grow into stacks; landing bumps that count,
 * swaps to the landed texture and freezes the pancake.
 */
using Godot;
using System.Collections.Generic;

public partial class SyrupPancake2 : Node
{
	[Export] AtlasTexture[] pancakeTex;

	[Export] Node2D bulletBase;

	[Export] Node2D point;

	[Export] AudioStream fallSound;
	[Export] AudioStream attachSound;

	/// <summary>
	/// Landed pancake counts per column, indexed by BulletData.stack.
	/// </summary>
	int[] stacks = new int[3];

	List<BulletData> all = new List<BulletData>();

	//cooldown
	float cd;

	const float distY = 8;
	const float distX = 22;
	const float max = 95;

	public override void _Process(double delta)
	{
		//update bullets
		for (int i = all.Count - 1; i >= 0; i--)
		{
			all[i].Update();
		}

		//shot cooldown
		if (cd > 0)
		{
			cd -= Main.deltaTime;
			return;
		}

		//create a drop
		Create();
	}

	void Create()
	{
		//sound
		Audio.PlaySound(fallSound, 1, 1.1f);

		//create bullet
		BulletData data = new BulletData();
		data.stack = (byte)GD.RandRange(0, 2);
		data.obj = BattleDR.NewBullet(bulletBase, point.GlobalPosition, point);

		//move bullet to the side the pancake will fall
		if (data.stack == 0) data.obj.GlobalPosition += Vector2.Left * distX;
		if (data.stack == 2) data.obj.GlobalPosition += Vector2.Right * distX;

		//variables
		data.sprite = data.obj.GetChild<Sprite2D>(0);
		data.sprite.Texture = pancakeTex[1];
		data.parent = this;
		all.Add(data);

		//reset cooldown
		cd = GD.RandRange(20, 50);
	}

	public class BulletData()
	{
		public SyrupPancake2 parent;

		public Node2D obj;

		public Sprite2D sprite;

		public byte stack;
		 
		bool end;

		//animation
		float anim;

		public void Update()
		{
			// Landed entries stay in the list but return here at once.
			if (end) return;

			//animation
			if (anim > 0)
				anim -= Main.deltaTime;
			else
			{
				//animate
				sprite.FlipH = !sprite.FlipH;
				anim = 10;
			}

			//fall
			obj.GlobalPosition += Vector2.Down * Main.deltaTime;

			//run out of space
			if (obj.Position.Y > max - distY * parent.stacks[stack])
			{
				//will end
				Audio.PlaySound(parent.attachSound);
				parent.stacks[stack]++;
				end = true;
				sprite.Texture = parent.pancakeTex[0];
			}
		}
	}
}
