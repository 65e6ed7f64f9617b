/*
 * Event step that resets the player's follower step count.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;


public partial class ResetFollowerCount : Node, EventParts.EventPart
{
	public EventController parent { get; set; }
	public bool parallel { get; set; } = false;
	public Coroutine routine { get; set; }
	public IEnumerator Routine()
	{
		Player.instance.ResetFollowStep();
		// Ends at once, so the event continues without waiting.
		yield break;
	}
}
