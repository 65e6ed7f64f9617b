/*
 * Passes bullet and this position to BattleDR.NewBullet on the first frame, then again after each
 * random 5–30 wait.
 */
using Godot;

public partial class DarkBlobDuo : Node2D
{
	[Export] private Node2D bullet;
	private float time;

	public override void _Process(double delta)
	{
		if (time > 0)
		{
			time -= Main.deltaTime;
			return;
		}

		BattleDR.NewBullet(bullet, GlobalPosition);
		time = GD.RandRange(5, 30);
	}
}
