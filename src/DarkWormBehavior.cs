/*
 * Fires a spiral of cyan, blue-type bullets from the point node. Start picks a random first angle.
 * Behavior runs the timer, pausing while the entity has the Busy meta. Each shot turns the next
 * one 30 degrees further.
 */
using Godot;

/*
 *	Handles dark worm's animations, since his present 
 *	its too big for being a single animation.
*/

public partial class DarkWormBehavior : SupportBulletBase
{
    #nullable disable
    private StringName shootAnim = "TongueOut";
    private StringName tongueAnim = "OpenTongue";

    [Export] private AudioStream openSound;
    [Export] private PackedScene bullet;
    [Export] private Node2D point;
    private StringName busyTag = "Busy";
    private float time, angle;
    private const float step = 30f;

    public override void Start()
    {
        angle = GD.RandRange(0, 360);
        // Starting at -10 makes the first shot wait about 30 time units instead of 20.
        time = -10;
        entity.Modulate = Main.colorWhite;
        entity.anim.Play(shootAnim);
    }

    public override void Behavior()
    {
        if (entity.HasMeta(busyTag))
            return;

        time += Main.deltaTime;
        if (time > 20)
        {
            MoveAhead b = (MoveAhead)BattleDR.NewBullet(bullet, point.GlobalPosition);
            b.speed = (Vector2.Up).Rotated(Mathf.DegToRad(angle));
            b.LookAt(point.GlobalPosition + b.speed);
            // Pushes the bullet five speed-lengths out from the point before its first move.
            b.GlobalPosition += b.speed * 5;
            b.Modulate = Main.colorCyan;
            b.type = IBullet.Type.Blue;

            time = 0;
            angle += step;
        }
    }
}
