/*
 * Turns the attacking enemy into a projectile for the active bullet board. On entering the tree it
 * takes the board's controller slot if it is free, spawns a bullet under its parent at the enemy's
 * position, and hides both the alert and the enemy; leaving the tree shows the enemy again.
 */
using Godot;

public partial class SnipperBaseAttack : Control
{
    [Export] Control alert, exclaim;

    [Export] AudioStream jumpSound, dashSound;

    [Export] Node2D[] points;
    MoveAhead bullet;

    State state;

    float cd, x;
    Vector2 start, mid;
    Vector2? target;
    int count;
    Node2D holder;

    const float moveTime = 30.0f, dashTime = 30.0f, waitTime = 50.0f;

    public override void _EnterTree()
    {
        holder = GetParent<Node2D>();

        BulletBoards board = BattleDR.current.activeBoard;

        if (board.boardController == null)
        {
            // An existing controller is kept; this node only fills an empty slot.
            board.boardController = this;
        }

        bullet = GD.Load<PackedScene>("res://Objects/Bullets/SnipperBullet.tscn").Instantiate<MoveAhead>();

        holder.CallDeferred(Node.MethodName.AddChild, bullet);

        // Deferred calls run in queue order, so this runs after the AddChild queued above, once
        // the bullet has a parent.
        bullet.SetDeferred(Control.PropertyName.GlobalPosition, BattleDR.current.activeBoard.caller.entity.GlobalPosition);
        bullet.RotationDegrees = 180;

        Main.SetActive(alert, false);
        BattleDR.current.activeBoard.caller.entity.Visible = false;
    }

    public override void _ExitTree()
    {
        // The board, caller or entity may already be gone when this node is freed.
        if (BattleDR.current.activeBoard?.caller?.entity != null)
        {
            BattleDR.current.activeBoard.caller.entity.Visible = true;
        }
    }

    enum State { GoToPos, Wait, Dash };
}
