/*
 * Runs a staged puzzle shot that spawns an Entity at this node and moves it toward target. When
 * its trigger reaches the current area, the shot is left there, the matching activate node is
 * switched on and the next stage begins. A water-tagged bullet instead drives the shot along
 * pushDir until it leaves the screen or hits a wall, where it is destroyed and respawned. When all
 * areas are reached, mapFlag is set, OnCompletion is emitted and this node disables itself.
 */
using Godot;

public partial class CapacitorShot : Node2D {
	[Export] private PackedScene entityBase;
	[Export] private Area2D[] areas;
	
	[Export] private Node2D target;
	
	[Export] private Node2D[] activate;
	
	/// <summary>
	/// One entry per stage, indexed by current, in Main.deltaTime units. With one entry or none,
	/// the shot instead glides to target over 30 units and waits there.
	/// </summary>
	[Export] private float[] travelTime = new float[3] { 300f, 225f, 150f };
	[Export] private Vector2 pushDir = Vector2.Down;

	[Export] private StringName mapFlag = "None";
	[Signal] public delegate void OnCompletionEventHandler();

	public Entity entity;

	private bool hit, done;
	private float time, delay;
	private int current;

	private VisibleOnScreenNotifier2D screenTest;

	/// <summary>
	/// Bit value 128 (Godot's layer 8); the areas, the entity trigger and walls must share it to
	/// interact.
	/// </summary>
	public const uint layer = 128;
	
	public override void _Ready() { // Ensure the collision is right
		for (int i = 0; i < areas.Length; i++) {
			areas[i].CollisionLayer = layer;
			areas[i].CollisionMask = layer;
		}
	}
	
	public override void _Process(double delta) {
		if (delay > 0.0f) {
			delay -= Main.deltaTime;
		}
		
		if (entity == null) {
			// When not in use, create another capacitor shot thing
			entity = entityBase.Instantiate<Entity>();
			AddChild(entity);

			entity.GlobalPosition = GlobalPosition;
			time = 0f;
			
			// Add notifier
			entity.AddChild(screenTest = new VisibleOnScreenNotifier2D());
			
			// Update Collision
			entity.trigger.CollisionLayer = layer; entity.trigger.CollisionMask = layer;
			
			entity.trigger.AreaEntered += BulletHit;
			entity.trigger.BodyEntered += HitWall;
			
			// Multi-stage shots pass through walls while travelling; only the single-stage shot
			// keeps its collider.
			entity.collider.Disabled = travelTime?.Length > 1;
			
			if (!(travelTime?.Length > 1)) {
				entity.SetDeferred("startPos", target.GlobalPosition);
			}
			
			return;
		} else if (hit) {
			// hit the spring thing, start boppin
			if (!screenTest.IsOnScreen()) {
				Kill();
				return;
			}
			
			entity.GlobalPosition += pushDir * 2.25f;
			return;

		} else if (travelTime?.Length > 1) {
			time += Main.deltaTime;
			
			if (time >= travelTime[current]) {
				// Reaching target without being hit discards the shot, and the next frame spawns a
				// new one from the start.
				entity.QueueFree(); entity = null;
				return;
			}

			// For example, with travelTime[0] = 300, at time 150 the shot is halfway to target.
			entity.GlobalPosition = GlobalPosition.Lerp(target.GlobalPosition, time / travelTime[current]);
		} else {
			if (time < 30f) {
				time += Main.deltaTime;
				entity.GlobalPosition = GlobalPosition.Lerp(target.GlobalPosition, time / 30f);
			}
		}
	}
	
	private void HitWall(Node other) {
		if (other is CollisionObject2D c2d && (c2d.CollisionLayer & layer) == layer) { // Only interact with stuff in the same layer
			// A pushed shot explodes on a wall. A travelling shot only stops and is nudged 2 units
			// away: a direction of (0.6, 0.8) snaps to (1, 1) and moves it by (2, 2).
			if (hit) {
				CameraController.Shake(20f, 1f);
				Main.Particle("BadExplosion", entity.GlobalPosition);
				
				Kill();
			} else {
				// Stop
				entity.StopMoving(Entity.Animations.None);
				
				// Push slightly out from wall
				entity.GlobalPosition += c2d.GlobalPosition.DirectionTo(entity.GlobalPosition).Snapped(Vector2.One) * 2f;
			}
		}
	}
	
	private void Kill() {
		entity.QueueFree();
		entity = null;

		hit = false;
		delay = 10;
	}
	
	private void BulletHit(Node other) {
		// Ignores hits after completion or once processing is disabled.
		if (done || !IsProcessing()) return;
		
		if (other.HasMeta(Enemy.waterTag)) {
			Main.Particle("WaterBurst", other.GetParent<Node2D>().GlobalPosition);
			
			other.GetParent().QueueFree();
			entity.anim.Play("Hurt");
			entity.ProcessMode = ProcessModeEnum.Always;
			
			hit = true;

			Audio.PlaySound("snd_bomb.wav", 1.0f, 1.0f);
		} else if (other == areas[current]) {
			entity.GlobalPosition = areas[current].GlobalPosition + new Vector2(0, 4);
			Main.Particle("Sparks", areas[current].GlobalPosition); entity.anim.Play("Elec");

			Audio.PlaySound("snd_grab.wav");
			Audio.PlaySound("snd_electric_talk.wav", 1, 0.9f).Bus = "Reverb";

			Main.SetActive(activate[current], true);

			// The reached shot is not freed, so it stays parked on the area while the next frame
			// spawns a new one.
			current++; entity = null;
			hit = false;
			if (current >= areas.Length) {
				// Ok, you did it
				if (mapFlag != "None")
				    Room.current.tempFlags.Add(mapFlag);
				
				EmitSignal(SignalName.OnCompletion);
				SetDeferred("process_mode", (int)ProcessModeEnum.Disabled);
				done = true;
			}

			delay = 10;

		}
	}
}
