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
        firstStep = true;
    }

    public virtual void Pressed()
    {
        EmitSignal("CallOnPress");
    }

    public override void _Process(double delta)
    {
        // Stops the method early when the scene is running inside the editor.
        if (Engine.IsEditorHint()) return;
        // Anything standing on the button presses it; with onlyCrates, only a crate does. The
        // first step casts at once, so a button already down when its room loads is seen down.
        if (firstStep) ForceShapecastUpdate();
        lastPress = false;
        for (int i = 0; i < GetCollisionCount() && !lastPress; i++)
            lastPress = !onlyCrates || GetCollider(i) is CratePush;
        active = lastPress;
        if (active != lastState || firstStep)
        {
            sprite.Texture = texs[active ? 1 : 0];
            if (active)
            {
                // A button already down when its room loads makes no sound.
                if (!firstStep && pressSound != null)
                    Audio.PlaySound(pressSound);
                if (!pressed || repeatableCall)
                    Pressed();
                pressed = true;
            }
            lastState = active;
        }
        firstStep = false;
    }
}
