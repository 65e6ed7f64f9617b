/*
 * Fits a control to the board and, once its countdown runs out, moves the gear to the soul's
 * height and plays its animation a single time; ResetTimer rearms the countdown.
 */
using Godot;

public partial class GearDuo:Control
    {
    [Export]
    Node2D warning, gearObj;
    [Export]
    AnimationPlayer gearAnim;
    [Export]
    float time = 25f;
    float cd;
    public override void _EnterTree()
        {
        // Inset 6 pixels per axis and centred on the board origin.
        Size = new Vector2(BattleDR.current.activeBoard.boardSize.X - 6f, BattleDR.current.activeBoard.boardSize.Y - 6f);
        Position = Size / -2f;
        }

    public override void _Process(double delta)
        {
        if(cd > 0f)
            {
            // Counts raw Main.deltaTime units, not seconds; cd starts at 0, so the first frame
            // fires immediately.
            cd -= Main.deltaTime;
            return;
            }
        if (cd > -50f)
            {
            cd = -100f;
            gearObj.GlobalPosition = new Vector2(gearObj.GlobalPosition.X, BattleDR.current.soul.GlobalPosition.Y);
            gearAnim.Play("Gear");
            }
        }

    public void ResetTimer() => cd = time;
    public void Shake() => CameraController.Shake(10f, 1f);

    }
