/*
 * Starts talking with the parent NPC, either by asking TextSystem for text by id or by signalling
 * an EventCaller node. For plain dialogue, parent.current is cleared only when DiagEnd fires, and
 * the handler then unsubscribes itself; for events, it is cleared at once.
 */
using Godot;

[GlobalClass]
public partial class PlayDialogue : IBehaviour
{
    [Export] string id;
    [Export] bool isEvent = false, facePlayer = true;
    [Export] Entity.Animations anim = Entity.Animations.None;
    [Export] NodePath eventCaller;

    public static NPC lastCaller;

    public override void Do()
    {
        // This is set before the early return, so it records the latest NPC that tried, even a
        // refused one.
        lastCaller = parent;
        if(TextSystem.instance.Visible || Main.inEvent?.done == false || Player.instance.inputCD > 0) return;

        parent.StopMoving();
        if(facePlayer)
            parent.LookAt(Player.entity.GlobalPosition);

        Player.instance.CallDeferred(Player.MethodName.PartyStop);         //needed in case of singular partymember setup from "jump" events to make sure that caller facing towards player

        if(!isEvent)
        {
            TextSystem.caller = parent;
            TextSystem.GetText(id);
            TextSystem.instance.DiagEnd += DiagEnd;
        }
        else
            parent.GetNode(eventCaller).EmitSignal(EventCaller.SignalName.DoEvent);

        if(isEvent) parent.current = null;
    }

    public void DiagEnd()
    {
        TextSystem.instance.DiagEnd -= DiagEnd;
        parent.current = null;
    }
}
