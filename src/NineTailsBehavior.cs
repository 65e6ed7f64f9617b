/*
 * Spawns blue cyan shots at the player's soul from random points on this enemy, and shares one
 * static overlay on the battle board among every instance. The overlay's transparency depends on
 * how much static the NineTails enemies hold. Start must run before Behavior. End lowers this
 * enemy's static and clears the shared overlay reference, so the next Start builds a new one.
 */
using Godot;
using Godot.Bridge;

public partial class NineTailsBehavior : SupportBulletBase
{
    [Export]
	private PackedScene staticPrefab;
    [Export]
	private PackedScene bullet;
	[Export]
	private AudioStream shootSound;
	[Export]
	private Node2D[] tips;
	/// <summary>
	/// Static, so only the first instance to start builds the overlay, and the others reuse it
	/// until End clears it.
	/// </summary>
	private static Control staticTex;
	private StringName staticTag = "Static";
	private StringName atkAnim = "Attack";
	private float cd;
	public override void Start()
	{
		if(staticTex == null)
		{
			BattleDR.current.activeBoard.AddChild(staticTex = staticPrefab.Instantiate<Control>());
			staticTex.Size = BattleDR.current.activeBoard.boardSize;
			staticTex.Position = new Vector2(-staticTex.Size.X/2,-staticTex.Size.Y/2);
			// Starts at 0, so if no NineTails enemy is present, max stays 0 and the overlay is
			// drawn at alpha 0.8.
			float max = 0;
			for (int i = 0; i < BattleDR.current.enemies.Count; i++)
			{
				if (BattleDR.current.enemies[i].id == Entity.IDs.NineTails)
				{
					float staticLevel = (float)BattleDR.current.enemies[i].GetMeta(staticTag);
					if(staticLevel > max)
					{
						max = staticLevel;
					}
				}
			}
			// Higher static gives a fainter overlay: a max of 0.5 gives alpha 0.4, and a max of 1
			// hides it.
			staticTex.Modulate = new Color(1,1,1,Mathf.Lerp(0.8f, 0, max));
			// Any change to the board's child order pushes the overlay back on top.
			staticTex.GetParent().ChildOrderChanged += UpdateStaticZ;
		}
		cd = GD.RandRange(30,70);	
	}

	private void UpdateStaticZ()
	{
		if(IsInstanceValid(staticTex))
			staticTex.CallDeferred(CanvasItem.MethodName.MoveToFront);
	}

	public override void Behavior()
	{
		// Only attacks while the board's caller is some other battler, not this one.
		if(BattleDR.current.activeBoard.caller != entity.battleData)
		{
			entity.anim.Play(atkAnim);
			if(cd > 0)
			{
				cd -= Main.deltaTime;
			}
			else
			{
				Shoot();
				cd = GD.RandRange(50, 80);
			}
		}
	}

	private void Shoot()
	{
		Audio.PlaySound(shootSound);
		// GD.RandRange with integers includes both ends, so the shot starts at extras index 0 to
		// 4.
		MoveAhead shot = (MoveAhead)BattleDR.NewBullet(bullet, ((Node2D)entity.extras[GD.RandRange(0, 4)]).GlobalPosition);
		shot.LookAt(BattleDR.current.soul.GlobalPosition);
		shot.RotationDegrees+=90;
		shot.type = IBullet.Type.Blue;
		// The speed is a unit direction vector pointing at the soul.
		shot.speed = shot.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition);
		shot.Modulate = Main.colorCyan;
	}

	public override void End()
	{
		if(IsInstanceValid(staticTex))
		{
			staticTex.GetParent().ChildOrderChanged -= UpdateStaticZ;
			staticTex = null;
		}
		cd = 0;
		var staticLevel = (float)entity.battleData.GetMeta(staticTag);
		// Each End takes 0.35 off the stored static, never going below 0: 0.5 becomes 0.15, and
		// 0.2 becomes 0.
		entity.battleData.SetMeta(staticTag, Mathf.Max(0,staticLevel-.35f));
	}
}
