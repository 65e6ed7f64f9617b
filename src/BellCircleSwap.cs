/*
 * Spawns expanding rings from the first enemy while the board timer is above 40, and flips rings
 * between an active white state and a frozen dark state. _EnterTree binds the hitbox's OnShot to
 * Shot and picks a faster spawn rate in the later phase. _Process grows rings, spawns new ones on
 * a randomized cooldown and fades the enemy tint back to white. Shot and spawning both go through
 * Alter, which toggles a ring and the shared alter flag.
 */
using Godot;
using System.Collections.Generic;

public partial class BellCircleSwap : Node2D
{
	[Export] private float time = 60;
	[Export] private float variance = 5;
	[Export] private float expansionRate = 1.025f;

	[Export] private MoveAhead bullet;
	[Export] private Blank hitbox;
	[Export] private AudioStream noise;
	
	private Entity entity;
	
	/// <summary>
	/// Rings spawned so far; freed ones are pruned only at the next spawn, so loops check
	/// IsInstanceValid.
	/// </summary>
	private List<MoveAhead> bullets = new List<MoveAhead>();
	bool alter = false;
	
	private float cd = 0;
	private float shotCD = 0;
	
	Vector2 offset;
	
	bool anim = false;

	public override void _EnterTree()
	{
		entity = BattleDR.current.enemies[0].entity;
		hitbox.GlobalPosition = entity.GlobalPosition + new Vector2(0, -32);
		hitbox.OnShot += Shot;
		offset = entity.GlobalPosition + new Vector2(0, -40);
		
		// Later phase, when HP is at most half or spare is at least 50: rings come every 45 ± 12
		// instead of 60 ± 5.
		if(BattleDR.current.enemies[0].HPPercent() <= 0.5f || BattleDR.current.enemies[0].spare >= 50) {
			time = 45;
			variance = 12;
		}
	}

	public override void _Process(double delta)
	{
		for(int i = 0; i < bullets.Count; i++) {
			if(IsInstanceValid(bullets[i]) && !bullets[i].IsQueuedForDeletion()) {
				bullets[i].Scale *= expansionRate * Main.deltaTime;
				// The engine skips _Process on disabled nodes, so frozen rings are driven directly
				// here.
				if(bullets[i].ProcessMode == ProcessModeEnum.Disabled)
					bullets[i]._Process(delta);
			}
		}
		
		if(shotCD > 0)
			shotCD -= Main.deltaTime;
		
		if(cd > 0) {
			cd -= Main.deltaTime;
		}
		else if(BattleDR.current.activeBoard.timer > 40) {
			Audio.PlaySound(noise);
			bullets.RemoveAll(x => !IsInstanceValid(x));
			MoveAhead ring = (MoveAhead)BattleDR.NewBullet(bullet, offset, this);
			
			bullets.Add(ring);
			
			// Alter also flips alter, so every other ring spawns frozen.
			if(alter)
				Alter(ring);
			else
				alter = !alter;
			
			entity.anim.Play(anim ? "Ring1": "Ring2");
			anim = !anim;
			// With the defaults, 60 ± 5 gives a wait between 55 and 65.
			cd = time + Main.RandomRange(-variance, variance);
		}
		
		entity.Modulate = entity.Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.2f);
	}
	
	public void Shot(Node hitBy, Node thisBullet) {
		if(shotCD > 0) {
			return;
		}
		
		Audio.PlaySound(noise);
		// Ignores further hits for 30 units so one volley toggles the rings only once.
		shotCD = 30;
		
		entity.Modulate = Main.colorGlow;
		
		// Every ring is toggled, and each toggle flips alter too, so the next spawn's state
		// depends on how many rings exist.
		for(int i = 0; i < bullets.Count; i++) {
			if(IsInstanceValid(bullets[i])) {
				Alter(bullets[i]);
			}
		}
	}
	
	void Alter(MoveAhead bullet) {
		if(bullet.ProcessMode == ProcessModeEnum.Inherit) {
			bullet.ProcessMode = ProcessModeEnum.Disabled;
			bullet.Modulate = Main.colorDark;
		}
		else {
			bullet.ProcessMode = ProcessModeEnum.Inherit;
			bullet.Modulate = Main.colorWhite;
		}
		
		alter = !alter;
	}
	
	public override void _ExitTree()
	{
		entity.Modulate = Main.colorWhite;
	}
}
