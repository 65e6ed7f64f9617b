/*
 * Godot area trigger that, when the player interacts with it or the controlled body enters it,
 * checks the text box and the save flags, then shows dialogue or starts an event, sets a flag, and
 * stops the party while turning it toward a point. _Ready may free the node when the flags rule it
 * out; otherwise it wires BodyEntered to OnTriggerEnter, which marks it touched and calls
 * Interact. Static fields keep the last trigger used and its focus position.
 */
using Godot;
using System;
using System.Linq;

public partial class Check : Area2D, Interacteable
{
    [Export]
    string diag;

    [Export]
    public SaveFile.Flags setFlag = SaveFile.Flags.None;

    [Export]
    public Godot.Collections.Array<SaveFile.Flags> neededFlags;

    [Export]
    public Godot.Collections.Array<SaveFile.Flags> limitFlags;

    [Export]
    public bool callEvent;

    [Export]
    public bool playerTouch;

    [Export]
    public bool once;

    [Export]
    public bool destroyOnLoad;

    [Export]
    Node2D lookAt;

    [Export]
    Vector2 moveAtEnd;

    [Signal] public delegate void OnTriggerEventHandler();

    public bool touched = false;

    const float delay = 10;
    float life;

    public static Check last;
    public static bool lockInteraction;
    public static Vector2 lastPos;

    public override void _Ready()
    {
        if (destroyOnLoad && !SaveFile.CanDo(neededFlags, limitFlags))
        {
            QueueFree();
            return;
        }

        BodyEntered += OnTriggerEnter;
        // A null or empty dialogue key falls back to the node name.
        if (diag == null || diag.Length < 1)
            diag = Name;
    }

    public bool CanDo()
    {
        // Touch triggers pass only when OnTriggerEnter has set touched, and other triggers only
        // while touched is false.
        return !TextSystem.instance.Visible && SaveFile.CanDo(neededFlags, limitFlags) && playerTouch == touched;
    }

    public virtual void Interact()
    {
        // This reduces to no event and no dialogue key, so input is handed back and nothing runs.
        if ((callEvent || diag == null || diag.Length == 0) && !callEvent)
        {
            Player.instance.canInput = true;
            return;
        }

        if (CanDo())
        {
            last = this;
            lastPos = lookAt != null ? lookAt.GlobalPosition : GlobalPosition;

            if (setFlag != SaveFile.Flags.None)
                SaveFile.AddFlag(setFlag);

            if (callEvent)
            {
                if (HasMeta("Blocker"))
                {
                    lookAt ??= this;
                    Main.inEvent = Coroutine.Start(CommonEvents.Blocker(diag, lookAt.GlobalPosition), null, false, false);
                }
                else
                {
                    // With at most one connection on OnTrigger and a key longer than one
                    // character, the key runs as a common event; otherwise the signal is emitted.
                    if (GetSignalConnectionList(nameof(OnTrigger)).Count <= 1 && diag.Length > 1)
                        CommonEvents.DoEvent(diag);
                    else
                        EmitSignal(SignalName.OnTrigger);
                }
            }
            else
            {
                TextSystem.GetText(diag);
                SaveFile.AddFlag(setFlag);
            }

            // Deferred, so the party stops and turns at idle time, after this call returns.
            CallDeferred(MethodName.StopMove);

            if (once)
                QueueFree();
        }
        else
        {
            Player.instance.canInput = true;
        }
        // Cleared after every CanDo check, so the next touch needs a fresh body entry.
        touched = false;
    }

    public override void _Process(double delta)
    {
        if (life < delay)
            life += Main.deltaTime;
    }

    private void StopMove()
    {
        Party.StopMoving(true);

        if (lookAt != null && !HasMeta("Blocker"))
            Party.LookAt(lookAt.GlobalPosition);
    }

    private void OnTriggerEnter(Node other)
    {
        if (!MainMenu.loaded || lockInteraction || !playerTouch)
            return;

        // Only the body the player currently controls marks the trigger touched and interacts.
        if (other == Player.instance?.controlling)
        {
            touched = true;
            Interact();
        }
    }
}
