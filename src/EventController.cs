/*
 * Runs its child event parts in child order as one coroutine, stored in Main.inEvent. Parallel
 * parts are started and left running, while any other part holds the sequence until its routine
 * reports done.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using EventParts;

[GlobalClass]
public partial class EventController : Node {
	[Export] public Godot.Collections.Array<Entity> entities;
	List<EventPart> events;
	public override void _EnterTree(){
		// The null check keeps the list from being rebuilt when the node enters the tree again.
		if (events == null){
			events = new();
			foreach (EventPart e in GetChildren()){
				// Parts such as MoveTo read the controller's entities through parent.
				e.parent = this;
				events.Add(e);
			}
		}
	}
	public void Do(){
		Main.inEvent = Coroutine.Start(Doing());
	}
	IEnumerator Doing(){
		Player.entity.StopMoving();
		yield return null;
		for (var x = 0; x < events.Count; x++){
			events[x].routine = Coroutine.Start(events[x].Routine());
			if (!events[x].parallel){
				while (!events[x].routine.done){
					yield return null;
				}
			}
		}
	}
}
