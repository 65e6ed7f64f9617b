/*
 * An event step that holds its event until every listed node's coroutine reports done. It casts
 * the nodes to event parts once on entering the tree, then polls them each frame.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class WaitFinished : Node, EventParts.EventPart
{
    [Export] private Node[] waitFor;
    List<EventParts.EventPart> parts = new List<EventParts.EventPart>();

    public bool parallel { get; set; }
    public EventController parent { get; set; }
    public Coroutine routine { get; set; }

    public override void _EnterTree()
    {
        for (int i = 0; i < waitFor.Length; i++)
        {
            // Each listed node must implement the event-part interface, or this cast throws.
            parts.Add((EventParts.EventPart)waitFor[i]);
        }
    }

    public IEnumerator Routine()
    {
        bool wait;
        do
        {
            // Yielding before the first check means at least one frame passes even if all parts
            // are already done.
            yield return null;
            wait = false;
            for (int i = 0; i < parts.Count; i++)
            {
                if (!parts[i].routine.done)
                    wait = true;
            }
        } while (wait);
    }
}
