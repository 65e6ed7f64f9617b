/*
 * Spawns bullets by cloning hidden templates after a start delay, keeping at most maxBullets
 * children and spacing spawns by a randomized cooldown. Each clone gets a repeating Timer that
 * calls the bullet's own reset or frees a non-IBullet node.
 */
using Godot;

[GlobalClass]
public partial class BulletGenerator : Node2D
{
	public enum GenType { None, Direction, DirectionFromThisToPoints }

	[Export] public GenType genType = GenType.None;
	[Export] public Vector2 randomizePos;
	[Export] public Vector2 speed;
	[Export] private float startDelay = 60;
	[Export] private float delayInbetween = 60;
	[Export] private float delayRandom = 20;
	[Export] private float bulletTimeSec = 5;

	[Export] public Node2D[] spawnPoints;
	[Export] Node2D[] bulletBase;
	[Export] private int maxBullets = 10;
	[Export] public bool start = true;

	int last;
	float cooldown;

	public override void _EnterTree()
	{ //Wait for the bullet gen
		// Templates are hidden so only clones appear in play.
		foreach(Node2D bullet in bulletBase) {
			Main.SetActive(bullet, false);
		}
	}
	public override void _Process(double delta)
	{
		// These delays count in Main.deltaTime units, unlike bulletTimeSec, which is Timer
		// seconds.
		if(startDelay > 0) {
			startDelay -= Main.deltaTime;
			return;
		}
		if(start && GetChildCount() < maxBullets) 
		{
			if(cooldown > 0) { //Don't spam bullets
				cooldown -= Main.deltaTime; return;
			}
			Node2D inst = (Node2D)bulletBase[Main.RandomRange(0, bulletBase.Length-1)].Duplicate();
			AddChild(inst);

			Timer timer = new Timer() { WaitTime = bulletTimeSec, Autostart = true };
			inst.AddChild(timer);
			if(inst is IBullet iBullet) {
				iBullet.generatedFrom = this;
				timer.Timeout += iBullet.ResetBullet;
			} else {
				timer.Timeout += inst.QueueFree;
			}
			// Positions and speeds the clone, then activates it.
			ResetBullet(inst);
			// With 60 and 20 the next spawn waits between 60 and 80 units.
			cooldown = delayInbetween + Main.RandomRange(0, delayRandom);
		}
	}
	public void ResetBullet(Node2D node)
	{
		if(genType == GenType.DirectionFromThisToPoints) 
		{
			node.GlobalPosition = GlobalPosition;
			Vector2 point = spawnPoints[Main.RandomRange(0, spawnPoints.Length-1)].GlobalPosition;
			node.LookAt(point);
			if(node is MoveAhead bullet) {
				if(speed.LengthSquared() > 0) {
					// The unit direction is scaled per axis: direction (0.6, 0.8) with speed (10,
					// 10) gives (6, 8).
					bullet.speed = node.GlobalPosition.DirectionTo(point) * speed;
				} else {
					bullet.speed = node.GlobalPosition.DirectionTo(point);
				}
			}
		} else {
			if(spawnPoints is not null && spawnPoints.Length > 0) {
				int spawnPointNum;
				// Re-rolls to avoid repeating the last spawn point; a single point would otherwise
				// loop forever.
				do {
					spawnPointNum = Main.RandomRange(0, spawnPoints.Length-1);
				} while(last == spawnPointNum && spawnPoints.Length > 1);
				node.GlobalPosition = spawnPoints[spawnPointNum].GlobalPosition;
				last = spawnPointNum;
			} else {
				node.GlobalPosition = GlobalPosition;
			}
			// Adds jitter of up to ±randomizePos on each axis.
			node.GlobalPosition += new Vector2(
				Main.RandomRange(-randomizePos.X, randomizePos.X), Main.RandomRange(-randomizePos.Y, randomizePos.Y));
			if(speed.LengthSquared() > 0) {
				if(node is MoveAhead bullet) {
					bullet.speed = speed;
				}
			}
		}
		Main.SetActive(node, true);
	}
}
