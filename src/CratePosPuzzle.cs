/*
 * Shows this node only while the linked puzzle button is active.
 */
using Godot;

[GlobalClass]
public partial class CratePosPuzzle : Node2D
{
	[Export] private PuzzleButton linked;

	public override void _Process(double delta)
	{
		if (linked.active != Visible)
			Visible = linked.active;
	}
}
