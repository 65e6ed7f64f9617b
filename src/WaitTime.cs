/*
 * An event step that yields once per frame until the summed Main.deltaTime reaches frameTime.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class WaitTime : Node, EventParts.EventPart
{
    [Export] float frameTime;

    public bool parallel { get; set; }
    public EventController parent { get; set; }
    public Coroutine routine { get; set; }

    public IEnumerator Routine()
    {
        // A frameTime of zero or less ends at once; frameTime 1 with 0.25 added each frame yields
        // four times.
        for (float i = 0; i < frameTime; i += Main.deltaTime)
        {
            yield return null;
        }
    }
}
