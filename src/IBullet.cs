/*
 * Base for bullet nodes: each frame it adds Main.deltaTime to aliveTime and counts hitCD down
 * while it is positive, declares hit, shot and destroy signals, and hands resets to generatedFrom
 * when that is set.
 */
using Godot;
using System;
using static Godot.Mathf;
using static Main;

public partial class IBullet : Node2D {
	public enum Type {
		Normal,
		Blue,
		Orange,
		Green,
		Yellow,
		Block,
		Pink,
	}

	[Signal] public delegate void OnHitEventHandler(Node thisBullet);
	[Signal] public delegate void OnShotEventHandler(Node hitBy, Node thisBullet);
	[Signal] public delegate void OnDestroyEventHandler(Node thisBullet);

	[Export] public Type type;
	[Export] public bool grazed;
	[Export] public AnimationPlayer anim;
	[Export] public BulletGenerator generatedFrom;
	[Export] public int HP = 1, grazeMercy;
	[Export] public Entity caller;

	public float aliveTime, hitCD;

	public void ResetBullet() => generatedFrom?.ResetBullet(this);

	public override void _Process(double delta) {
		aliveTime += Main.deltaTime;
		if (hitCD>0) hitCD-=Main.deltaTime;
	}

	/// <summary>
	/// Empty hook that subclasses can override.
	/// </summary>
	public virtual void ShotAt() {}
}
