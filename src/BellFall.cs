/*
 * Holds settings and tracking state for falling bell bullets, with a vertical limit taken from the
 * board size on entering the tree and a helper to keep bells from spawning too close horizontally.
 */
using Godot;
using System.Collections.Generic;

public partial class BellFall : Node2D
{
	[Export] private float time = 50;
	[Export] private float variance = 5;
	[Export] private float pitchVar = 0.1f;
	
	[Export] private Node2D[] bullets;
	[Export] private AudioStream audio;
	[Export] private AudioStream hit;
	
	private List<Blank> bulletObj = new List<Blank>();
	
	private float cd = 0;
	
	private float limit;
	
	private float soundCD = 0;
	
	[Export] private float playerChance = 20;
	[Export] private float fallSpd = 0.8f;
	[Export] private int amt = 2;
	
	public override void _EnterTree()
	{
		// Half the board height minus a 3 unit margin.
		limit = BattleDR.current.activeBoard.boardSize.Y/2 - 3;
	}

	/// <summary>
	/// True when any tracked bell lies within 15 units of x horizontally.
	/// </summary>
	bool AnyClose(float x) {
		for(int i = 0; i < bulletObj.Count; i++)
			if(Mathf.Abs(x - bulletObj[i].GlobalPosition.X) < 15)
				return true;
		
		return false;
	}
}
