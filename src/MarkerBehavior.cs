/*
 * A marker helper keeps one lick sprite on the active board and stretches it over a random 100 to
 * 200 time units, except while the board was called by this entity. A new lick is created when the
 * previous one is no longer a valid instance.
 */
using Godot;

public partial class MarkerBehavior : SupportBulletBase
{
	[Export] private CollisionShape2D collider;
	[Export] private IBullet bullet;
	[Export] private PackedScene lick;
	private Sprite2D licking;

	/// <summary>
	/// The lick starts at zero height and grows toward this scale, whose Y is negative.
	/// </summary>
	private readonly Vector2 targetScale = new(1, -20);
	private float time;
	private float maxTime;

	public override void Start()
	{
	}

	public override void Behavior()
	{
		// Skips the lick entirely while the active board was called by this entity.
		if (BattleDR.current.activeBoard.caller == (object)entity.battleData) return;

		if (!IsInstanceValid(licking))
		{
			entity.Modulate = Main.colorWhite;

			entity.anim.Play("Lick");
			BattleDR.current.activeBoard.AddChild(licking = lick.Instantiate<Sprite2D>());
			licking.Position = new Vector2(GD.RandRange(-100, 100), 150);
			var xPos = BattleDR.current.activeBoard.boardSize.X / 2.2f;
			licking.LookAt(BattleDR.current.activeBoard.GlobalPosition +
			               Vector2.Right * (float)GD.RandRange(-xPos, xPos));
			licking.RotationDegrees -= 90;
			licking.Scale = new Vector2(targetScale.X, 0);
			maxTime = GD.RandRange(100, 200);
			return;
		}

		if (time < maxTime)
		{
			time += Main.deltaTime;
			// Each step lerps from the current scale with a SmoothStep weight; once time reaches
			// maxTime the weight is 1, so the scale lands exactly on targetScale.
			licking.Scale = licking.Scale.Lerp(targetScale, Mathf.SmoothStep(0, 1, time / maxTime));
		}
	}

	public override void End()
	{
		time = 0;
	}
}
