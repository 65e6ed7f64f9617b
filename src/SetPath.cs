/*
 * Walks the parent entity through a loop of exported path nodes. It pauses for a wait at each node
 * and halts while the player is near. SetUp must run before Do so the node array exists and the
 * entity starts at startAt.
 */
using Godot;
using static Entity;

[GlobalClass]
public partial class SetPath : IBehaviour
{
	public enum MoveType { EntityMove, FrameTime }
	[Export] MoveType moveType;
	[Export] NodePath[] paths;
	[Export] float speedOrTime = 1;
	[Export] float playerRadius = 20;
	[Export] int startAt;
	[Export] bool lookAtTarget = true;
	[Export] bool stopNearPlayer = true;
	[Export] Animations walkAnim = Animations.Walk;
	[Export] Animations endAnim;
	[Export] float wait = 60;
	[Export] float failsafe = -1;

	/// <summary>
	/// Starts negative so the first Do moves at once.
	/// </summary>
	float cd = -100;
	int current;
	float frameTime;

	Node2D[] nodes;
	bool moving;

	public override void SetUp()
	{
		nodes = new Node2D[paths.Length];
		for (int i = 0; i < paths.Length; i++)
		{
			nodes[i] = parent.GetNode<Node2D>(paths[i]);
		}
		// Teleports to the starting node, so startAt must be a valid index into paths.
		parent.GlobalPosition = nodes[startAt].GlobalPosition;
		current = startAt;
	}

	void Arrived()
	{
		cd = wait;
		current++;
		// Wraps to the first node, making the path a loop.
		if (current >= nodes.Length) current = 0;
		parent.StopMoving(endAnim);
	}

	public override void Tick()
	{
		if (cd > 0) cd -= Main.deltaTime;
	}

	public override void Do()
    {
		// Compares squared distances to avoid a square root. A radius of 20 stops within 20 units.
		if (stopNearPlayer && parent.GlobalPosition.DistanceSquaredTo(Player.entity.GlobalPosition) < playerRadius * playerRadius)
		{
			parent.StopMoving(endAnim);
			return;
		}
		// Only EntityMove has a branch, so FrameTime mode never moves.
		if (cd > 0) return;

		if (moveType is MoveType.EntityMove)
		{
			float dist = parent.GlobalPosition.DistanceTo(nodes[current].GlobalPosition);
			if (dist < 2)
			{
				Arrived();
				return;
			}
			// Starts a move only when none is active. Otherwise the speed is capped to half the
			// remaining distance: with speedOrTime 4 and dist 6, speed becomes 3.
			if (parent.moving == null)
			{
				Vector2 target = nodes[current].GlobalPosition;
				parent.DoAutoMove(in target, speedOrTime, walkAnim);
				parent.moving.doFacing = lookAtTarget;
				if (failsafe > 0) parent.moving.failsafe = -failsafe;
			}
			else parent.moving.speed = Mathf.Min(speedOrTime, dist / 2);
		}
    }
}
