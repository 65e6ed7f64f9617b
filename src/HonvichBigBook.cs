/*
 * Builds a shuffled stack of book pages as the node enters the tree. Page 3 joins the deck only on
 * a low roll and is hidden otherwise. Each page in the shuffled order is tinted, has its collider
 * disabled and gets a falling draw depth. It also raises the board's z-index, switches to hard
 * mode at half progress and fetches the caller's HonvichBehavior.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class HonvichBigBook : Node2D
{
	[Export] private Node2D[] pages;
	[Export] private CollisionPolygon2D[] colliders;
	[Export] private CollisionPolygon2D[] outlines;
	[Export] private AudioStream pageFlip;

	private int state = 0;
	private int current = 0;

	private float cd = 0;

	private List<int> order = [0,1,2,4,5,6,7];
	private readonly Vector2 startScale = new(-1, 1);

	public override void _EnterTree()
    {
		// RandRange on ints includes both ends, so 6 of the 101 values (0 to 5) pass, about 6%.
		if (GD.RandRange(0,100) <= 5) order.Add(3);
		else pages[3].Visible = false;

		BattleDR.current.activeBoard.ZIndex = 4096;
		order = order.OrderBy(x => System.Guid.NewGuid()).ToList();
		for (int i = 0; i < order.Count; i++)
        {
			pages[order[i]].Modulate = i == 0 ? Main.colorGray : Main.colorDark;
			colliders[order[i]].Disabled = true;
			// Depth falls with position, so order[0] draws on top; e.g. the third page gets -2.
			pages[order[i]].ZIndex = -i;
		}

		// Switch to hard mode
		if (BattleDR.current.activeBoard.caller.GetProgress() >= 0.5f)
        {
			BattleDR.current.activeBoard.id = [5];
			hard = true;
		}

		behavior = (HonvichBehavior)BattleDR.current.activeBoard.caller.entity.supportBehaviors.First(x => x is HonvichBehavior);
	}

	private const int max = 4;

	private const int cdEasy = 80;
	private const int cdHard = 60;

	private const int wait = 20;
	private const int next = 10;

	private bool hard = false;

	private HonvichBehavior behavior;

	private Coroutine attack;
}
