/*
 * Shows the barrier and enables its direct CollisionShape2D children only while the party is
 * split. Those children are collected once in _Ready.
 */
using Godot;
using System.Collections.Generic;

public partial class SplitBarrier : StaticBody2D
{
	private List<CollisionShape2D> colliders = new List<CollisionShape2D>();

	public override void _Ready()
	{
		for (int i = 0; i < GetChildCount(); i++)
		{
			CollisionShape2D child = GetChild(i) as CollisionShape2D;

			if (child != null)
			{
				colliders.Add(child);
			}
		}
	}

	public override void _Process(double delta)
	{
		bool split = Player.IsPartySplit();

		// Visible serves as the last applied state, so colliders are toggled only when the split
		// state changes.
		if (split != Visible)
		{
			Visible = split;

			for (int i = 0; i < colliders.Count; i++)
			{
				colliders[i].SetDeferred(CollisionShape2D.PropertyName.Disabled, !split);
			}
		}
	}
}
