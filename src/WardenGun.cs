using Godot;
using System.Collections.Generic;

public partial class WardenGun : Sprite2D
{
	[Export] private Node2D bulletBase;
	[Export] private Node2D point;
	[Export] private AudioStreamPlayer sound;
	private const float speed = 1f;
	private List<Bullet> bullets = new List<Bullet>();
	private float cd = 30;
	private bool ready;
	public class Bullet
	{
		public Node2D obj;
		public Vector2 direction;
	}
	public override void _Ready()
	{
		// Starts clear, so the gun is hidden at first.
		Modulate = Main.colorClear;
		point = GetChild<Node2D>(0);
		sound = GetChild<AudioStreamPlayer>(1);
	}
	/// <summary>
	/// Leaving the tree for any reason heals the party and refreshes the HUD.
	/// </summary>
	public override void _ExitTree()
	{
		Party.Heal();
		Party.UpdateHUD(true);
	}
}
