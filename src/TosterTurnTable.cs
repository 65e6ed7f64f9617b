/*
 * Runs an attack where the calling battle entity charges and claps, firing fans of electric
 * bullets at the soul. _Ready picks hard mode from battle progress and sets up the soul. _Process
 * moves the entity, counts down cd and starts the Clap coroutine, keeping it in busy so only one
 * clap runs at a time. Clap sets a new cd when it ends, which starts the next countdown.
 */
using Godot;
using System.Transactions;

public partial class TosterTurnTable : Node2D
{
	[Export] private Node2D spinPoint;
	[Export] private Node2D secondHit;
	[Export] private PackedScene bullets;
	[Export] private AudioStream chargeSound;
	[Export] private AudioStream clapSound;
	[Export] private Node2D nineTails;

	private readonly Vector2 offset = new Vector2(-36, -19);
	private Entity entity;
	private bool hard;
	private float cd = 50;
	private float staticAmt = 100.0f;
	readonly StringName[] tosterAnims = { "Charge", "Clap", "Idle" };
	private float nthurt;

	private bool start;
	private float entityX;
	private Coroutine busy;
	public override void _Ready()
	{
		entity = BattleDR.current.activeBoard.caller.entity;
		entityX = BattleDR.current.activeBoard.GlobalPosition.X + 120;
		// Hard mode starts once battle progress reaches half. The soul then switches to shoot
		// mode, turns 90 degrees, and the board timer gets 40 more; otherwise nineTails is
		// disabled.
		hard = entity.battleData.GetProgress() >= 0.5f;
		entity.Modulate = Main.colorWhite;
		if (hard)
		{
			BattleDR.current.currentMode = BulletBoards.SoulType.Shoot;
			BattleDR.current.UpdateSoul(BulletBoards.SoulType.Current);
			Coroutine.Start(BattleDR.current.SwitchSoulRotation(90));
			BattleDR.current.activeBoard.timer += 40;
		}
		else
			nineTails.ProcessMode = ProcessModeEnum.Disabled;
	}
	public override void _Process(double delta)
	{
		// The entity follows a point 20 below the soul only while no clap is running, so it holds
		// still during a clap.
		if (busy == null || busy.done)
			entity.GlobalPosition = entity.GlobalPosition.Lerp(new Vector2(entityX, BattleDR.current.soul.GlobalPosition.Y + 20), Main.deltaTime);

		// Before start, cd counts down the opening delay of 50. After that, it holds the random
		// gap set at the end of Clap.
		if (!start)
		{
			if (cd > 0)
			{
				cd -= Main.deltaTime;
				return;
			}
			else
			{
				start = true;
				busy = Coroutine.Start(Clap(), this);
			}
		}
		else
		{
			spinPoint.GlobalRotationDegrees += Main.deltaTime * 1.5f;
			// The cooldown only runs once the current clap has finished.
			if (busy?.done == false)
				return;

			if (cd > 0)
			{
				cd -= Main.deltaTime;
				return;
			}
			busy = Coroutine.Start(Clap(), this);

		}
	}
	private System.Collections.IEnumerator Clap()
	{
		Audio.PlaySound(chargeSound);
		entity.ShakeAnimChange(tosterAnims[0], hard ? 15 : 25);
		while (entity.shake > 0)
			yield return null;
		entity.ShakeAnimChange(tosterAnims[1], 10);
		Audio.PlaySound(clapSound).Bus = Audio.reverbBus;
		CameraController.Shake(15, 1);
		// Three shots fan leftward; for example, angle 25 gives Vector2.Left rotated by 25
		// degrees, scaled by 1.2.
		float[] angles = { -25, 0, 25 };
		for (int i = 0; i < 3; i++)
		{
			MoveAhead bullet = (MoveAhead)BattleDR.NewBullet(bullets, entity.GlobalPosition + offset, this, false);
			bullet.speed = Vector2.Left.Rotated(Mathf.DegToRad(angles[i])) * 1.2f;
			bullet.SetMeta(BattleDR.elecTag, true);
			bullet.GlobalRotationDegrees = -90 + angles[i];
		}
		yield return Coroutine.Wait(30);
		entity.anim.Play(tosterAnims[2]);
		// With hard mode's 10 taken off, the gap falls to between 20 and 50.
		cd = GD.RandRange(30, 60);
		if (hard)
			cd -= 10;
	}
}
