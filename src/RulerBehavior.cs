/*
 * Attaches to its parent Entity, or frees itself when no battle is running, and keeps the exported
 * bullet cast to IBullet alongside a static list shared by all instances.
 */
using Godot;
using Godot.Collections;
using System.Collections.Generic;

public partial class RulerBehavior : Node2D
{
	private Entity entity;

	[Export]
	private Node2D bullet;
	private IBullet bulletData;
	[Export]
	private Array<int> exceptions = [1];

	private float cd = 0;
	private bool hard;

	public override void _EnterTree()
	{
		if (BattleDR.current == null)
		{
			QueueFree();
			return;
		}

		entity = GetParent<Entity>();
		bulletData = bullet as IBullet;
	}

	public static List<Node2D> active = [];
	private static readonly Vector2 off = new(300, 0);
}
