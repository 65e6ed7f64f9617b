/*
 * Keeps exported settings and a list of per-object records for a falling pattern, and on entering
 * the tree fixes a height y from the active board.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;

public partial class FallBounce : Node2D {
	[Export] private Node2D[] bullets;
	[Export] private Array<BounceType> bounceType;
	[Export] private AudioStream[] spawnSound;
	[Export] private AudioStream[] hitSound;
	[Export] private float delay = 30;
	[Export] private float variance = 10;
	[Export] private float yOffset = 10;
	[Export] private float bounceDecay = 0.05f;
	[Export] private bool playerTop;
	[Export] private Vector2 startPos;
	private float cd;
	private float y;
	private List<Bullets> bulletList = new List<Bullets>();

	public class Bullets {
		public MoveAhead obj;
		public bool hit;
		public BounceType type;
		public int index;
	}

	public enum BounceType {
		Bounce,
		Stay,
		Roll
	}

	public override void _EnterTree() {
		// Half the board height below the node, raised by yOffset: node at 0, board height 140 and
		// yOffset 10 give y = 60.
		y = GlobalPosition.Y + BattleDR.current.activeBoard.boardSize.Y / 2 - yOffset;
	}
}
