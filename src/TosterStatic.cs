/*
 * Pushes the body back along hurtDir by 5 units each time the exported hitbox reports being shot,
 * and lowers the static amount by 30 (floored at 0) only while the nthurt timer is at or below
 * zero.
 */
using Godot;

public partial class TosterStatic : Node2D
{
	[Export] private float max = 0.9f;
	[Export] private float xswing = 5f;
	[Export] private float yswing = 40f;
	[Export] private float xfreq = 0.1f;
	[Export] private float yfreq = 0.15f;
	[Export] private Vector2 center = new Vector2(-80, -10);
	[Export] private Vector2 hurtDir = Vector2.Left;

	[Export] private IBullet hitbox;
	[Export] private AtlasTexture[] headSprites;
	[Export] private Sprite2D head;
	[Export] private Node2D body;
	[Export] private Control staticOverlay;
	private float staticAmt = 70f;
	private float nthurt;

	public override void _Ready()
	{
		hitbox.OnShot += Hit;
	}

	private void Hit(Node hitBy, Node thisBullet)
	{
		if (nthurt <= 0)
		{
			staticAmt = Mathf.Max(0, staticAmt - 30);
		}

		// Re-arming the timer on every hit blocks further static loss until nthurt is back at or
		// below zero, though the body still moves each time.
		nthurt = 30;
		body.GlobalPosition += hurtDir * 5;
	}
}
