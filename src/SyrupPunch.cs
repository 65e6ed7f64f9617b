using Godot;

public partial class SyrupPunch : Node
{
	[Export] AudioStream launchSound1;
	[Export] AudioStream launchSound2;

	[Export] PackedScene punch;

	float cd;

	StringName anim1 = "Rocket1";
	StringName anim2 = "Rocket2";

	Vector2 offset = new Vector2(-23, -26);

	Entity entity;

	Coroutine moving;

	//create the bullet
	public override void _Ready()
	{
		//retrive entity
		entity = BattleDR.current.activeBoard.caller.entity;

		//move pancake
		moving = Coroutine.Start(Common.Move(entity, BattleDR.current.activeBoard.GlobalPosition + new Vector2(BattleDR.current.activeBoard.boardSize.X / 2 + 60, 25), 20));

		//turn pancake visible
		entity.Modulate = Main.colorWhite;

		//set pancake anim
		entity.ShakeAnimChange(anim1, 30, 2, "snd_grab.wav");

		//set cooldown
		cd = 30;

		//play sound
		Audio.PlaySound(launchSound1);
	}

	public override void _Process(double delta)
	{
		//check things
		if (moving?.done == false || BattleDR.current.activeBoard.timer < 10) return;

		//shot cooldown
		if (cd > 0)
		{
			cd -= Main.deltaTime;
			return;
		}

		//reset cooldown
		cd = GD.RandRange(20, 40);

		//create the punch
		var shot = (MoveAhead)BattleDR.NewBullet(punch, (entity).GlobalPosition + offset);

		//set direction to face the soul
		var target = BattleDR.current.soul.GlobalPosition + Vector2.Up * 25 * Mathf.Sin(Main.frameCount);
		shot.speed = (shot).GlobalPosition.DirectionTo(target);

		//set acceleration
		shot.acceleration = shot.speed * 0.1f;

		//play sound
		Audio.PlaySound(launchSound2);

		//anim and shake
		entity.anim.Play(anim2);
		entity.Shake(10, 3);
	}
}
