/*
 * Event step that emits its Do signal and ends at once, letting connected handlers act within an
 * event sequence.
 */
using Godot;
using EventParts;
using System.Collections;

[GlobalClass]
public partial class DoSignal : Node, EventPart  {
	public EventController parent { get; set; }
	public bool parallel { get; set; }
	public Coroutine routine { get; set; } = null;
	[Signal] public delegate void DoEventHandler();
	public IEnumerator Routine() {
		this.EmitSignal(SignalName.Do);
		yield break;
	} 
}
