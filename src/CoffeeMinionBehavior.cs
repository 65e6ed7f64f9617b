/*
 * Runs a repeating three-step shooting cycle for a supporting enemy: a random wait, a wind-up
 * animation, then one shot aimed at the soul. Each step waits on the shared cd timer before
 * advancing state, and the third step calls Start to re-roll the wait and restart.
 */
using Godot;

[GlobalClass] public partial class CoffeeMinionBehavior : SupportBulletBase
{
	[Export] private PackedScene bullet;
	[Export] private AudioStream shootSound;
	private readonly Vector2 shootPoint = new(-32f, -12f);
	private float cd;
	private byte state;
	private bool persuaded;
	private StringName[] anims = new StringName[]
	{
		(StringName)"Gun1", (StringName)"Gun2", (StringName)"Gun3"
	};

	public override void Start()
	{
		cd = GD.RandRange(30, 70);
		state = 0;
		entity.anim.Play(anims[0]);
		// Read only here, so a spare value that reaches 100 mid-cycle changes shots from the next
		// cycle on.
		persuaded = entity.battleData.spare >= 100;
	}

	public override void Behavior()
	{
		if (cd > 0f)
		{
			cd -= Main.deltaTime;
			return;
		}
		switch (state)
		{
			case 0:
				entity.anim.Play(anims[1]);
				// The wind-up always lasts 30 units of deltaTime, unlike the random 30–70 wait
				// from Start.
				cd = 0.5f * 60f;
				state = 1;
				break;
			case 1:
				entity.ShakeAnimChange((string)anims[2], 10f, 1f, "snd_wing_ch1.wav");
				cd = 0.5f * 60f;
				state = 2;
				Audio.PlaySound(shootSound);
				var shot = (MoveAhead)BattleDR.NewBullet(bullet, entity.GlobalPosition + shootPoint);
				shot.speed = shot.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition);
				if (persuaded)
				{
					// The direction is a unit vector, so a persuaded shot moves at 0.65 instead of
					// 1 and is turned blue and cyan.
					shot.speed *= 0.65f;
					shot.type = IBullet.Type.Blue;
					shot.Modulate = Main.colorCyan;
				}
				break;
			case 2:
				Start();
				break;
		}
	}
}
