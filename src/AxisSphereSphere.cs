/*
 * Bounces a sphere off the sides of the board. Its first side contact only marks it as inside;
 * each later contact flips the velocity component that points into the struck side.
 */
using Godot;

public partial class AxisSphereSphere : MoveAhead
{
	public AxisSphere.Sphere data;

	public void WallHit(Node other)
	{
		if (other.HasMeta("Side"))
		{
			if (!data.inside)
			{
				data.inside = true;
				return;
			}

			Audio.PlaySound("snd_impact_ch1.wav", 1, 1.1f);

			var side = (DWMenu.BoardSides)(int)other.GetMeta("Side");
			switch (side)
			{
				case DWMenu.BoardSides.Left:
				case DWMenu.BoardSides.Right:
					speed = new Vector2(-speed.X, speed.Y);
					break;
				case DWMenu.BoardSides.Up:
				case DWMenu.BoardSides.Down:
					speed = new Vector2(speed.X, -speed.Y);
					break;
			}
		}
	}
}
