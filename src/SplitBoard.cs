/*
 * Splits the board into two halves around a middle wall. Each frame, the halves sit at plus or
 * minus `distance` shifted by `xoffset` and are rotated by `angle`. The internal nodes get the
 * opposite rotation and offset, and the middle collider's width tracks the gap. `DoSplit` turns on
 * the middle and the hurt box for a timed window, and `SoulHit` nudges the soul and closes that
 * window early.
 */
using Godot;
using System;

public partial class SplitBoard : Node2D
{
	[Export()] private Node2D left;
	[Export()] private Node2D right;
	[Export()] private Node2D internalLeft;
	[Export()] private Node2D internalRight;
	[Export()] private StaticBody2D middle;
	[Export()] private IBullet hurtBox;
	private RectangleShape2D middleCollider;
	[Export(PropertyHint.Range, "-15,15")] private float angle = 0;
	[Export(PropertyHint.Range, "-25,25")] private float xoffset;
	[Export()] public float distance;
	/// <summary>
	/// -100 means idle. A positive value counts down, and any value from 0 down to -50 triggers a
	/// single disable of the hurt box on the next frame.
	/// </summary>
	private float hurtCD = -100;

	public override void _EnterTree()
	{
		if (middle == null) return;
		middleCollider = (RectangleShape2D)middle.GetChild<CollisionShape2D>(0).Shape;
	}

	public void DoSplit(in float angle, in float xoffset = 0)
	{
		// Clamped to the same ranges as the editor hints.
		this.angle = Mathf.Clamp(angle, -15f, 15f);
		this.xoffset = Mathf.Clamp(xoffset, -25f, 25f);
		middle.SetDeferred(PropertyName.ProcessMode, (long)ProcessModeEnum.Inherit);
		hurtBox.SetDeferred(PropertyName.ProcessMode, (long)ProcessModeEnum.Inherit);
		hurtCD = 5;
	}

	private void SoulHit(Node other)
	{
		if(ToLocal(BattleDR.current.soul.GlobalPosition).X < ToLocal(hurtBox.GlobalPosition).X)
			BattleDR.current.soul.GlobalPosition += hurtBox.Transform.X * 5;
		else
			BattleDR.current.soul.GlobalPosition += hurtBox.Transform.X * -5;
		// Makes the next `_Process` disable the hurt box.
		hurtCD = 0;
	}

	public override void _Process(double delta)
	{
		if (left == null || right == null || internalRight == null || internalLeft == null || middleCollider == null) return;

		if (hurtCD > 0)
			hurtCD -= Main.deltaTime;
		else if (hurtCD > -50)
		{
			hurtBox.SetDeferred(PropertyName.ProcessMode, (long)ProcessModeEnum.Disabled);
			hurtCD = -100;
		}

		left.RotationDegrees = angle;
		right.RotationDegrees = angle;
		internalLeft.RotationDegrees = -angle;
		internalRight.RotationDegrees = -angle;
		left.Position = new Vector2(-distance + xoffset, left.Position.Y);
		right.Position = new Vector2(distance + xoffset, right.Position.Y);
		internalLeft.Position = new Vector2(-xoffset, 0);
		internalRight.Position = new Vector2(-xoffset, 0);
		middle.RotationDegrees = angle;
		// Width is twice the half-gap, so a distance of 20 gives 40, but it never drops below 1
		// when distance is 0 or negative.
		middleCollider.Size = new Vector2(Mathf.Max(1, distance * 2), 400);
		middle.Position = new Vector2(xoffset, middle.Position.Y);
	}
}
