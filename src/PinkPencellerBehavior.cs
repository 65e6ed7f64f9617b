/*
 * Moves the entity beside the active board, then sweeps its arm back and forth while the laser is
 * shown. Activate runs when that move ends. End restores the saved position and draw order, and
 * the static field lets only one instance run at a time.
 */
using Godot;

public partial class PinkPencellerBehavior : SupportBulletBase
{
	[Export] private Node2D arm;
	[Export] private IBullet laser;

	private Vector2 pos;
	private float time;
	private bool dir;
	/// <summary>
	/// Holds the running instance, or null when none is running; while it is set, other instances
	/// do nothing.
	/// </summary>
	private static PinkPencellerBehavior doing;
	private const float maxAngle = 35;

	private int zindex;
	private Coroutine moving;

    public override void _EnterTree()
    {
        base._EnterTree();
		Main.SetActive(laser, false);
	}

    //ゴール地点まで移動＞回しながら発射
    public override void Start()
	{
		if (doing == null)
		{
			time = 0;
			zindex = entity.ZIndex;
			entity.ZIndex = 4096;
			pos = entity.Position;
			// The target is half the board width plus 50 right of the board's origin, and 20 down.
			moving = Coroutine.Start(Common.Move(entity, BattleDR.current.activeBoard.GlobalPosition + new Vector2((BattleDR.current.activeBoard.boardSize.X / 2) + 50, 20), 30));
			moving.onEnd += Activate;
			doing = this;
			laser.grazed = false;
		}
	}

    private void Activate()
    {
		entity.ShakeAnimChange("Aim", 10, 1, "snd_grab.wav");
		entity.anim.Advance(0);
		Main.SetActive(laser, true);
    }

    public override void Behavior()
	{
		if (doing == this)
		{
			// Sweeping waits until the move finishes.
			if (moving == null || moving.done)
			{
				time += Main.deltaTime * 2;
				float swing = Common.SinOverVar(time, 1, 70);
				arm.RotationDegrees = swing * maxAngle;

				// Clearing grazed at each swing extreme lets the laser be grazed again on every
				// sweep.
				if (!dir && swing > 0.9f)
				{
					dir = true;
					laser.grazed = false;
				} else if (dir && swing < -0.9f)
				{
					dir = false;
					laser.grazed = false;
				}
			}
		}
	}

	public override void End()
	{
		if (doing == this)
		{
			doing = null;
			entity.ZIndex = zindex;
			entity.Position = pos;
			Main.SetActive(laser, false);
		}
	}
}
