/*
 * An event step that, when run, adds the exported flag to the save file or removes it from the
 * current save's flags.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class SetFlag : Node, EventParts.EventPart
{
    [Export] private SaveFile.Flags flag;
    [Export] private bool on = true;

    public bool parallel { get; set; }
    public EventController parent { get; set; }
    public Coroutine routine { get; set; }

    public IEnumerator Routine()
    {
        if (on)
            SaveFile.AddFlag(flag);
        else
            SaveFile.current.flags.Remove(flag);
        // The routine never yields a value, so the change completes on its first step.
        yield break;
    }
}
