/*
 * Event step that passes its pointer to TextSystem.GetText, then yields each frame until the text
 * system's instance is no longer visible.
 */
using Godot;
using EventParts;
using System.Collections;

[GlobalClass]
public partial class DialoguePart : Node, EventPart  {
	[Export] string pointer;
	[Export] public bool parallel { get; set; }
	public Coroutine routine { get; set; } = null;
	EventController EventPart.parent { get; set; } = null;
	public IEnumerator Routine() {
		TextSystem.GetText(pointer);
		while (TextSystem.instance.Visible){
			yield return null;
		}
	}
}
