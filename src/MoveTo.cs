/*
 * Event step that sends an entity along a path of world points and yields each frame until its
 * `moving` becomes null, so a non-parallel event waits for the walk to finish.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class MoveTo : Node, EventParts.EventPart
{
	[Export] int entityIndex = -1;
	[Export] Entity entity;
	[Export] Node2D[] position;
	[Export] float speed = 1;
	[Export] bool getPartyEntity = false;
	[Export] bool doFacing = true;
	[Export] Entity.Animations walkAnim = Entity.Animations.Walk;
	[Export] Entity.Animations endAnim;
	[Export] public bool parallel { get; set; } = false;
	public EventController parent { get; set; }
	public Coroutine routine { get; set; }
	public IEnumerator Routine()
	{
		// With no exported targets, each child node becomes a target in child order.
		if (position == null || position.Length == 0)
		{
			position = new Node2D[GetChildCount()];
			for (int i = 0; i < position.Length; i++) position[i] = GetChild<Node2D>(i);
		}
		// A party entity is always looked up again by index; otherwise a preset entity is kept.
		if (getPartyEntity) entity = Party.GetOWEntityByIndex(entityIndex);
		else if (entity == null) entity = parent.entities[entityIndex];
		Vector2[] pos = new Vector2[position.Length];
		for (int i = 0; i < pos.Length; i++)
		{
			// The "ignoreX" or "ignoreY" meta keeps the entity's current X or Y coordinate.
			if (position[i].HasMeta("ignoreX")) pos[i] = new Vector2(entity.GlobalPosition.X, position[i].GlobalPosition.Y);
			else if (position[i].HasMeta("ignoreY")) pos[i] = new Vector2(position[i].GlobalPosition.X, entity.GlobalPosition.Y);
			else pos[i] = position[i].GlobalPosition;
		}
		entity.DoAutoMove(pos, speed, walkAnim, endAnim);
		// Set after DoAutoMove, which must already have assigned `moving`.
		entity.moving.doFacing = doFacing;
		while (entity.moving != null) yield return null;
	}
}
