using Godot;

public partial class PuzzleButton : ShapeCast2D, IPuzzle
{
    public bool active { get; set; }
    [Export] private bool onlyCrates = false;
    [Export] private bool repeatableCall = false;
    [Export] private Texture2D[] texs;
    [Export] private Sprite2D sprite = null;
    [Export] private AudioStream pressSound = null;
    private bool lastState;
    private bool firstStep;
    private bool lastPress;
    private bool pressed;

    /// <summary>
    /// Declaring CallOnPressEventHandler makes Godot register a signal named "CallOnPress" (the
    /// name minus the EventHandler suffix), which the string in Pressed must match.
    /// </summary>
    [Signal] public delegate void CallOnPressEventHandler();

    public override void _EnterTree()
    {
    }

    public virtual void Pressed()
    {
        EmitSignal("CallOnPress");
    }

    public override void _Process(double delta)
    {
        // Stops the method early when the scene is running inside the editor.
        if (Engine.IsEditorHint()) return;
    }
}
