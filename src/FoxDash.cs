/*
 * Hides the first enemy's entity while this dash node is in the tree and shows it again on exit.
 * If that enemy is below half HP or its spare value is above 50, the attack also spawns bullets,
 * shortens delay to 50 and raises speed by 20%.
 */
using Godot;

public partial class FoxDash : Node2D
{
	[Export] private Blank fox;
	[Export] private float delay = 80;
	[Export] private float speed = 1;
	
	[Export] private AnimationPlayer anim;
	[Export] private Sprite2D sprite;
	[Export] private CollisionShape2D shape;
	[Export] private MoveAhead[] bullets;
	[Export] private Sprite2D[] trail;
	private bool flip;
	private bool spawnBullets;
	
	private int state;
	
	private const float x = 120;
	private int currentTrail;
	private float countdown;
	private const float limit = 220;
	private float bulletCD = 3;
	private const float bulletDefault = 3;

	public override void _EnterTree()
	{
		// countdown takes delay before the shorter delay below is applied.
		countdown = delay;
		BattleDR.current.enemies[0].entity.Visible = false;
		spawnBullets = BattleDR.current.enemies[0].HPPercent() < 0.5f || BattleDR.current.enemies[0].spare > 50;
		if(spawnBullets)
		{
			delay = 50;
			speed *= 1.2f;
		}
	}

	public override void _ExitTree()
	{
		BattleDR.current.enemies[0].entity.Visible = true;
	}
}
