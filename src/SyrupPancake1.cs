/*
 * Swings a bottle around a fixed offset and, each time its cooldown runs out, pours 1 to 3 drops
 * that accelerate downward up to 20 degrees off vertical, then waits 20 to 40 time units; a drop
 * hit can start the syrup mechanic.
 */
using Godot;

public partial class SyrupPancake1 : Node
{
	[Export] Node2D bottle;

	[Export] PackedScene bullet;

	//position of the bullet
	Vector2 pos = new Vector2(0, -50);

	//shot cooldown
	float cd;
	public override void _Process(double delta)
	{
		//move bottle
		bottle.Position = pos + new Vector2(Common.SinOverTime(0.1f, 0) * 40, Common.SinOverTime(0.2f, 50) * 10);

		//shot cooldown
		if (cd > 0)
		{
			cd -= Main.deltaTime;
			return;
		}

		// shoot
		Shoot();
	}

	void Shoot()
	{
		//shoot the drops
		for (int i = 0, amount = GD.RandRange(1, 3); i < amount; i++)
		{
			var b = (MoveAhead)BattleDR.NewBullet(bullet, bottle.GlobalPosition);
			b.acceleration = Vector2.Down.Rotated(Mathf.DegToRad(GD.RandRange(-20, 20))) * 0.025f;
			b.OnHit += Hit;
			b.Scale *= 1.25f;
			b.Modulate = new Color("#a85d00ff");
		}

		cd = GD.RandRange(20, 40);
	}

	void Hit(Node other)
	{
		// Only a hit while no syrup mechanic exists sets it up; later hits do nothing until
		// syrupMode is cleared.
		if(BattleDR.current.syrupMode == null)
		{
			//create the mechanic
			Audio.PlaySound("snd_splat.wav").Bus = Audio.reverbBus;
			BattleDR.current.soul.AddChild(BattleDR.current.syrupMode = GD.Load<PackedScene>("res://Objects/UI/SoulSyrup.tscn").Instantiate<Node2D>());
			BattleDR.current.syrupMode.ZIndex = 100;

			//add the mechanic to the temp flags
			BattleDR.current.tempFlags.Add("Syrup");
			// Removes entries whose nodes were already freed before queuing the new syrup node.
			BattleDR.current.toDelete.RemoveAll(x => !IsInstanceValid(x));
			BattleDR.current.toDelete.Add(BattleDR.current.syrupMode);

			//force pancake to do attack 3
			BattleDR.current.activeBoard.caller.attackOverride = 3;

			if (BattleDR.current.activeBoard.timer > 50)
				BattleDR.current.activeBoard.timer = 50;
		}
	}
}
