/*
 * When every listed PuzzleButton is active, sets the configured save flags, emits Trigger, and
 * removes itself; if HasFlags already reports those flags on load, it removes itself straight
 * away.
 */
using System;
using Godot;
using Godot.Collections;


public partial class ButtonCheck : Node2D
{
    [Export] PuzzleButton[] buttons;
    [Export] Array<SaveFile.Flags> flag;
    [Signal] public delegate void TriggerEventHandler();
    public override void _Ready()
    {
        if (SaveFile.HasFlags(flag))
        {
            ProcessMode = ProcessModeEnum.Disabled;
            QueueFree();
        }
    }
    public override void _Process(double delta)
    {
        // With an empty buttons array this loop never returns, so the flags are set on the first
        // frame.
        for (int i = 0; i < buttons.Length; i++)
        {
            if (!buttons[i].active)
            {
                return;
            }
        }
        foreach (SaveFile.Flags f in flag)
        {
            SaveFile.AddFlag(f);
        }
        EmitSignal(SignalName.Trigger);
        _Ready();
    }
}
