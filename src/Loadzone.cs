/*
 * Sends the player to another room, triggered either by touching this area or by interacting with
 * it. Both paths end in Warp, which sets an optional save flag and then starts a room-switch
 * coroutine. If a split entity exists and is not the one being controlled, Warp runs a refusal
 * sequence instead. The running coroutine is stored in Main.inEvent, which blocks touch warps
 * while it is set.
 */
using Godot;
using System;
using System.Collections;

#nullable enable

public partial class Loadzone : Area2D, Interacteable
{
    [Export] Trigger trigger;
    [Export] public Room.IDs target;
    [Export] Node2D? linked;
    [Export] Node2D? blocker;
    [Export] public Vector2 pos;
    [Export(PropertyHint.None, "")] Entity.Direction direction = Entity.Direction.None;
    [Export] Godot.AudioStream[] sounds;
    [Export] SaveFile.Flags setFlag = SaveFile.Flags.None;

    public enum Trigger
    {
        Touch,
        Interact
    }

    public void Interact()
    {
        if (trigger == Trigger.Interact)
        {
            Warp();
            return;
        }

        // An interaction on a touch zone only gives input back to the player.
        Player.instance.canInput = true;
    }

    public override void _EnterTree()
    {
        if (trigger == Trigger.Touch)
            BodyEntered += Touch;
    }

    private void Touch(Node other)
    {
        // Only the currently controlled body warps, and only when no event is running.
        if (Main.inEvent == null && other == Player.instance.controlling)
            Warp();
    }

    private void Warp()
    {
        // The flag is added before the split check, so it is recorded even when leaving is
        // refused.
        if (setFlag != SaveFile.Flags.None)
            SaveFile.AddFlag(setFlag);

        if (Player.instance.splitEntity != null && Player.instance.controlling != Player.instance.splitEntity)
        {
            Main.inEvent = Coroutine.Start(CantLeave());
            return;
        }

        // A linked node's current position overwrites pos, and the new value stays for later
        // warps.
        if (linked != null)
            pos = linked.GlobalPosition;

        Main.inEvent = Coroutine.Start(Room.SwitchRooms(target, pos, direction, false, sounds));
    }

    IEnumerator CantLeave()
    {
        TextSystem.GetText("CantLeaveKanako");

        // Waits frame by frame until the text box is closed.
        while (TextSystem.instance.Visible)
            yield return null;

        // A null or freed blocker skips the walk back.
        if (IsInstanceValid(blocker))
        {
            Player.entity.DoAutoMove(blocker!.GlobalPosition, 0.75f, Entity.Animations.Walk, Entity.Animations.Idle);
            while (Player.entity.moving != null)
                yield return null;
        }
    }
}
