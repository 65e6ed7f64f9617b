/*
 * Makes the entity wander to random points near its start position. It waits frequency time units
 * between moves and pauses while text is shown or a move is running.
 */
using Godot;
using static Entity;

[GlobalClass]
public partial class WanderAround : IBehaviour
{
	[Export] float radius = 70;
	[Export] float speed = 0.8f;
	[Export] float frequency = 120;
	
	float cd;
	const int tries = 5;

	public override void Do()
	{
		if (TextSystem.instance.Visible || parent.moving != null) return;

		if (cd > 0)
		{
			cd -= Main.deltaTime;
			return;
		}

		// Picks a point in a square around startPos. With radius 70, each axis is offset by -70 to
		// 70.
		Vector2 pos = parent.startPos + new Vector2(Mathf.Lerp(-1, 1, GD.Randf()), Mathf.Lerp(-1, 1, GD.Randf())) * radius;
		parent.DoAutoMove(in pos, speed, Animations.Walk);
		parent.moving.dontTP = true;
		cd = frequency;
	}
}
