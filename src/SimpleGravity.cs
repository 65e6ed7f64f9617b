/*
 * Moves this node each frame, either placed on the arc by elapsed time or pushed by a velocity
 * that gravity bends downward, and optionally spins it.
 */
using Godot;

public partial class SimpleGravity : Node2D
{

	public Vector2 direction;
	public float gravityRate = 0.1f;
	public float rotating = 1f;
	public float arcTime = 0;
	public Vector2[] arc = null;
	public float liveTime = 0;
	public override void _Process(double delta)
	{
		liveTime += Main.deltaTime;
		if(arc != null)
		{
			// With an arc set, position comes only from liveTime / arcTime, ignoring direction.
			this.GlobalPosition = Common.Beizier(arc[0], arc[1], arc[2], liveTime / arcTime);
		}
		else
		{
			if (gravityRate > 0)
			{
				// A rate of zero or less leaves direction unchanged.
				direction += Vector2.Down * gravityRate * Main.deltaTime;
			}

			this.GlobalPosition += direction * Main.deltaTime;

		}

		if(rotating != 0)
		{
			this.GlobalRotationDegrees += rotating * Main.deltaTime;
		}



	}
}
