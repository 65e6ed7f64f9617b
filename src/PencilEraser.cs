/*
 * Draws a pencil that chases the soul in eight-way steps, leaving a trail of segment colliders,
 * while an eraser follows behind and removes that trail from its oldest end. Add puts each new
 * segment at the front of the parallel colliders and shapes lists, so index 0 is the segment being
 * drawn and the last index is the one being erased.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class PencilEraser : Node2D
{
	private const float snap = MathF.Tau / 8f; // in radians

	[Export] private NodePath pencilPath, eraserPath, trailPath, colliderPath, trailColliderPath, boxPath, eraserSprite;
	private Node2D pencil, eraser, eraserVisual, collider;
	private Line2D trail;
	private CollisionShape2D trailCollider;
	private Control box;

	private IBullet pencilB, eraserB;

	[Export] float startDelay = 20f, pencilSpeed = 0.5f, eraserSpeed = 0.35f;
	float startwait = 0f, cd = 0f, grazeReset = 0f;

	Vector2 dir = Vector2.Left;
	List<CollisionShape2D> colliders = new List<CollisionShape2D>();
	List<SegmentShape2D> shapes = new List<SegmentShape2D>();

	public override void _EnterTree()
	{
		pencil = GetNode<Node2D>(pencilPath);
		eraser = GetNode<Node2D>(eraserPath);
		trail = GetNode<Line2D>(trailPath);
		collider = GetNode<Node2D>(colliderPath);
		trailCollider = GetNode<CollisionShape2D>(trailColliderPath);
		box = GetNode<Control>(boxPath);
		eraserVisual = GetNode<Node2D>(eraserSprite);

		box.Size = BattleDR.current.activeBoard.boardSize;
		box.Position = -box.Size / 2f;

		trail.Position = box.Position * -1f;

		eraserB = eraser as IBullet;
		pencilB = pencil as IBullet;

		Modulate = Main.colorClear;
		Main.SetActive(trailCollider, false);
		startwait = startDelay;
		Add();
	}

	static readonly Vector2 snapVec = Vector2.Right.Rotated(snap);
	/// <summary>
	/// Each new segment starts with both ends at the pencil, and cd then blocks another turn for 15
	/// ticks.
	/// </summary>
	void Add()
	{
		colliders.Insert(0, trailCollider.Duplicate() as CollisionShape2D);
		colliders[0].Shape = new SegmentShape2D
		{
			A = pencil.Position,
			B = colliders.Count == 0 ? eraser.Position : pencil.Position
		};
		shapes.Insert(0, colliders[0].Shape as SegmentShape2D);
		collider.AddChild(colliders[0]);
		Main.SetActive(colliders[0], true);
		cd = 15f;
	}

	public override void _Process(double delta)
	{
		// fade in towards white
		Modulate = Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.1f);

		// reset if grazed
		if (grazeReset < 15) grazeReset += Main.deltaTime;
		else
		{
			// Every 15 ticks both graze flags are cleared so the soul can graze the pencil and
			// eraser again.
			grazeReset = 0f;
			pencilB.grazed = false;
			eraserB.grazed = false;
		}

		// Nothing moves until startDelay has counted down to zero.
		if (startDelay > 0)
		{
			startDelay -= Main.deltaTime;
			return;
		}

		Vector2 target = ToLocal(DWMenu.instance.soulBody.GlobalPosition);

		// pencil move unless close
		if (dir != pencil.Position.DirectionTo(target).Snapped(snapVec).Normalized() && cd <= 0f)
		{
			Add();
			dir = pencil.Position.DirectionTo(target).Snapped(snapVec).Normalized();
		} else if (cd > 0) cd -= Main.deltaTime;


		if (pencil.Position.DistanceTo(target) > 2f)
		{
			pencil.RotationDegrees = Common.SinOverTime(0.5f) * 2f;
			pencil.Position += dir * pencilSpeed * Main.deltaTime;
			// Only the newest segment's A follows the pencil, so older segments keep their corner
			// points.
			shapes[0].A = pencil.Position;
		}

		// eraser move to pencil start
		if (eraser.Position.DistanceTo(shapes[shapes.Count - 1].A) > 1f)
		{
			// The eraser heads for the oldest segment's far corner and drags that segment's B with
			// it, shortening the segment.
			eraser.Position += eraser.Position.DirectionTo(shapes[shapes.Count - 1].A) * eraserSpeed * Main.deltaTime;
			eraserVisual.RotationDegrees = Common.SinOverTime(1f) * 2f;
			shapes[shapes.Count - 1].B = eraser.Position;
		}
		else
		{
			// The last segment is never removed, so shapes[0] and shapes[Count - 1] always exist.
			if (shapes.Count > 1)
			{
				colliders[colliders.Count - 1].QueueFree();
				colliders.RemoveAt(colliders.Count - 1);
				shapes.RemoveAt(shapes.Count - 1);
			}

			eraserVisual.RotationDegrees = 0f;
		}

		// set trail
		var pos = new List<Vector2>();
		// The trail lists each segment's A then B, newest segment first.
		for (int i = 0; i < shapes.Count; i++)
		{
			pos.Add(shapes[i].A);
			pos.Add(shapes[i].B);
		}
		trail.Points = pos.ToArray();
	}
}
