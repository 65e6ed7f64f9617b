/*
 * On entering the tree, records the node's start position and a target straight below it at half
 * the bullet board's height, and resets the countdown to the exported duration.
 */
using Godot;

public partial class EraserSolo : IBullet {
	[Export] private float startDelay;
	[Export] private bool alwaysRandom;
	private float cd;
	private float x;
	private bool first;
	private bool bouncing;
	private bool resetGraze;
	private Vector2 sp;
	private Vector2 tp;
	private Vector2 mp;
	private float floor;
	private float currentTime;
	private const float bounceTime = 10;
	private static readonly Vector2 bounceScale = new Vector2(1.5f, 0.5f);
	private static readonly Vector2 jumpScale = new Vector2(0.65f, 1.35f);

	[Export] private float jump = 110;
	[Export] private float time = 60;
	[Export] private float variance = 15;
	[Export] private float jumpVariance = 15;

	public override void _EnterTree() {
		// Half the board width less bounceTime, so a 200-wide board gives 90.
		x = DWMenu.instance.bulletBoard.Size.X / 2 - bounceTime;
		floor = DWMenu.instance.bulletBoard.Size.Y / 2;
		sp = Position;
		tp = new Vector2(Position.X, floor);
		currentTime = time;
	}
}
