/*
 * Repeats a three-phase bite driven by the frame counter cd. While idle it follows the soul
 * horizontally; after 45 it tilts randomly, records the soul's position and arms both jaws. It
 * then opens the jaws for 30, closes them on the recorded height for 25, fires the staple bullet
 * at the recorded point, and disarms the jaws.
 */
using Godot;

public partial class StapleBite : Node2D
{
    [Export] Blank[] mouth;
    [Export] Node2D staple;

    int state;
    float cd, y, rot;
    Vector2 gpos;

    const float mouthPos = 32;

    public override void _Process(double delta)
    {
        // Each frame the easing covers this fraction of the remaining distance; with deltaTime 1
        // that is 10%.
        float lerp = Main.deltaTime * 0.1f;

        switch (state)
        {
            case 0: // normal
                Rotation = Mathf.LerpAngle(Rotation, 0, lerp);
                GlobalPosition = new(Mathf.Lerp(GlobalPosition.X, BattleDR.current.soul.GlobalPosition.X, lerp), GlobalPosition.Y);

                for (int i = 0; i < 2; i++)
                {
                    // Jaw 0 sits above (negative Y) and jaw 1 below; the gap is 32 plus up to 6
                    // from the absolute sine, so between 32 and 38.
                    mouth[i].Position = new(0, Mathf.Lerp(mouth[i].Position.Y, ((i == 0) ? -1 : 1) * (mouthPos + Mathf.Abs(Common.SinOverTime(0.5f) * 6)), lerp));
                }

                if (cd >= 45)
                {
                    rot = Mathf.DegToRad(Main.RandomRange(-5, 5));
                    cd = 0;
                    state = 1;
                    // y is in this node's local space, the same space as the jaw positions, so the
                    // jaws close on the soul's height at this moment; gpos keeps the global point
                    // for the bullet.
                    y = ToLocal(BattleDR.current.soul.GlobalPosition).Y;

                    gpos = BattleDR.current.soul.GlobalPosition;

                    Audio.PlaySound("snd_spearappear_ch1.wav");
                    for (int i = 0; i < 2; i++)
                    {
                        // Assumes each jaw's first child holds a CollisionPolygon2D as its first
                        // child.
                        mouth[i].GetChild(0, false).GetChild<CollisionPolygon2D>(0, false).SetDeferred("disabled", false);

                        // Cleared so this bite can be grazed again.
                        mouth[i].grazed = false;
                    }
                }
                else
                {
                    cd += Main.deltaTime;
                }
                break;
            case 1: // Wait
                Rotation = Mathf.LerpAngle(Rotation, rot, lerp);

                for (int i = 0; i < 2; i++)
                {
                    mouth[i].Position = new(0, Mathf.Lerp(mouth[i].Position.Y, ((i == 0) ? -1 : 1) * 52, lerp));
                }

                if (cd >= 30)
                {
                    cd = 0;
                    state = 2;
                    Audio.PlaySound("snd_spearrise_ch1.wav");
                }
                else
                {
                    cd += Main.deltaTime;
                }
                break;
            case 2:
                for (int i = 0; i < 2; i++)
                {
                    mouth[i].Position = new(0, Mathf.Lerp(mouth[i].Position.Y, ((i == 0) ? -1 : 1) * 3 + y, Main.deltaTime * 0.15f));
                }
                if (cd >= 25)
                {
                    Audio.PlaySound("snd_switchpull_n.wav");
                    Node2D bullet = BattleDR.NewBullet(staple, gpos, GetParent<Node2D>(), false);
                    // Phase 2 does not rotate, so the bullet takes the tilt reached while easing
                    // toward rot in phase 1.
                    bullet.Rotation = Rotation;

                    cd = 0;
                    state = 0;
                    for (int i = 0; i < 2; i++)
                    {
                        // Jaws stay harmless while they follow the soul in phase 0.
                        mouth[i].GetChild(0, false).GetChild<CollisionPolygon2D>(0, false).SetDeferred("disabled", true);
                    }
                }
                else
                {
                    cd += Main.deltaTime;
                }
                break;
            default:

                break;
        }

    }
}
