/*
 * Event step that turns an entity to a set direction, toward a node's global position or toward a
 * fixed point, and then ends at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EventParts;
using Godot;

[GlobalClass]
public partial class EntityFace : Node, EventPart {
	[Export] Type type;
	[Export] Vector2 pos;
	[Export] Node2D point;
	[Export] Entity.Direction direction;
	[Export] Entity entity;
	[Export] int entityIndex;
	[Export] bool getParty;
	public EventController parent { get; set; } = null;
	public bool parallel { get; set; }
	public Coroutine routine { get; set; } = null;
	public IEnumerator Routine() {
		// With getParty set, the exported entity field is overwritten by the party lookup, so that
		// entity stays stored for later runs.
		if (getParty){
			entity = Party.GetOWEntityByIndex(entityIndex);
		}
		switch(type){
			case Type.Direction:
				entity.direction = direction;
				entity.UpdateAnim(true);
				break;
			case Type.Node:
				entity.LookAt(point.GlobalPosition);
				break;
			case Type.Point:
				entity.LookAt(pos);
				break;
		}
		yield break;
	}
	public enum Type { Node, Point, Direction }
}
