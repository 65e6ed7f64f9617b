/*
 * Emits DoEvent whenever CallEvent runs, and once on ready when autoStart is set.
 */
using Godot;

public partial class EventCaller : Node
{
    [Export] public bool autoStart;
    [Signal] public delegate void DoEventEventHandler();
    
    public override void _Ready()
    {
        if(autoStart)
            CallEvent();
    }

    public void CallEvent()
    {
        EmitSignal(SignalName.DoEvent);
    }
}
