/*
 * Hides the first two exported book nodes when the node is ready.
 */
using Godot;

public partial class HonvichBookmarks : Node2D
{
	[Export] Node2D[] book;
	[Export] PackedScene bullets;

	float cd = 0;
	int amt = 0;

	public override void _Ready()
	{
		for (int i = 0; i < 2; i++) book[i].Visible = false;
	}
}
