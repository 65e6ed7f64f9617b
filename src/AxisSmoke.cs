/*
 * Sets up the first enemy for a spin attack when the node enters the tree, and puts it back to
 * idle when the node leaves.
 */
using Godot;
using System.Collections.Generic;

public partial class AxisSmoke : Node2D
{
	public class BulletData
	{
		public Node2D obj;
		public float time;
		public Vector2 startP, targetP, midP, scale;

		public const float bulTime = 80;
	}

	[Export] private Node2D[] bullet;
	[Export] private float delay = 20;
	[Export] private AudioStream sound;

	private float cd, x;
	private Entity entity;

	private List<BulletData> bullets = new();

	public override void _EnterTree()
	{
		entity = BattleDR.current.enemies[0].entity;
		entity.Modulate = Main.colorWhite;

		// Horizontal extent taken from the board width; a width of 215 gives 100.
		x = BattleDR.current.activeBoard.boardSize.X / 2.15f;

		entity.anim.Play("SpinAtk");
	}

	public override void _ExitTree() => entity.anim.Play("Idle");
}
