/*
 * Shows or hides paired nodes and shapes after each shot, leaving only the first HP of three
 * visible.
 */
using Godot;

public partial class RingoWave : MoveAhead
{
	[Export] Node2D[] nodes, shapes;
    public override void _EnterTree()
    {
        base._EnterTree();
        OnShot += Shot;
    }
    public void Shot(Node hitBy, Node thisBullet)
	{
		for (int i = 1; i <= 3; i++)
		{
			Main.SetActive(nodes[i - 1], HP >= i);
			Main.SetActive(shapes[i - 1], HP >= i);
		}
	}
}
