/*
 * Prepares a board of bullets when it enters the scene tree: it shows and layers itself on top,
 * randomly rotates, gathers its IBullet children and may mirror itself. End zeroes the timer, and
 * UpdateCenter re-centers the menu's bullet board pivot.
 */
using System.Collections.Generic;
using Godot;

public partial class BulletBoards : Node2D
{
	public enum SoulType
	{
		/// <summary>
		/// Current is -1 so the other values number from 0, Yellow to String being 0 to 4.
		/// </summary>
		Current = -1, Yellow, Blue, Shoot, Dodge, String
	}
	public enum Target
	{
		OnlyOne, RandomAll, All, RandomTwo
	}

	[Export] public float damageMult = 1f;
	[Export] public int[] id;
	[Export] public bool cantKill;
	[Export] public bool noReparent;
	[Export] public bool special;
	[Export] public bool flipRandomly;
	[Export] public float timer = 300;
	[Export] public float randomRotation;
	[Export] public float growTime = 20;

	[Export] Node2D rotationPivot;
	[Export] public Target target;

	[Export] public SoulType soulType = SoulType.Current;
	[Export] public float[] data;
	[Export] public Vector2 boardSize = new(80, 80);
	[Export] public Vector2 soulStartOffset;
	[Export] public Vector2 boardStartOffset;
	[Export] public int forceBlurb = -1;

	/// <summary>
	/// Only direct children are gathered, so deeper descendants are not included.
	/// </summary>
	List<IBullet> bullets = new();
	public int[] targeted;
	public Battlers caller;

	public Node boardController;

	bool first;

	public override void _EnterTree()
	{
		Visible = true;
		ZIndex = 4096;
		// With no pivot assigned, the board itself rotates.
		if (rotationPivot == null)
			rotationPivot = this;

		rotationPivot.RotationDegrees = Main.RandomRange(0, randomRotation);

		foreach (Node n in GetChildren())
			if (n is IBullet bullet)
				bullets.Add(bullet);

		// Scale (-1, 1) mirrors the board and its children horizontally.
		if (flipRandomly)
			if (Main.RandomRange(0, 100) < 50)
				Scale = new(-1, 1);
	}
	public static void UpdateCenter()
	{
		// Half the size puts the pivot in the middle, so an 80x80 board turns about (40, 40).
		DWMenu.instance.bulletBoard.PivotOffset = DWMenu.instance.bulletBoard.Size / 2;
	}
	public void End()
	{
		timer = 0;
	}
}
