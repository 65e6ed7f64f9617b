/*
 * Runs one vine per DarkRoot enemy in the battle, plus one. Entering the tree caches each kept
 * vine's animation player, firing point and random cooldown, and deactivates the rest. Each frame,
 * a countdown grows one vine at a time, highest index first. Each kept vine fires at the soul when
 * its cooldown ends and its firing point's parent is visible. Any visibility change of those
 * parents shakes the camera.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;

public partial class DarkRootVines : Node
{
    List<Node2D> points = new List<Node2D>();
    List<float> cd = new List<float>();
    [Export] PackedScene bullet;
    [Export] Node2D[] vines;
    [Export] Node2D holder;
    [Export] AudioStream grow;
	[Export] AudioStream shoot;
    [Export] AudioStream wall;

    AnimationPlayer[] anim = new AnimationPlayer[5];
    StringName path = "Paths";
    float growDelay;
    int amt;
    int extraRoots;
    public override void _EnterTree()
	{
        amt = BattleDR.current.enemies.FindAll(x => x.id == Entity.IDs.DarkRoot).Count + 1;
        for (int i = 0; i < vines.Length; i++)
        {
            if (i < amt)
            {
                // The vine's "Paths" metadata holds node paths, and the second one names the
                // firing point.
                Array<NodePath> paths = vines[i].GetMeta(path).As<Array<NodePath>>();
                anim[i] = vines[i].GetChild<AnimationPlayer>(0);
                points.Add(vines[i].GetNode<Node2D>(paths[1]));
                points[points.Count - 1].GetParent<Node2D>().VisibilityChanged += Shake;
                cd.Add(GetCD());
            }
            else Main.SetActive(vines[i], false);
        }
        extraRoots = amt - 1;
        holder.RotationDegrees = (float)GD.RandRange(0, 360);
        growDelay = (float)GD.RandRange(30, 60);
    }

    float GetCD() => (float)GD.RandRange(30, 100);

    public override void _Process(double delta)
    {
        if (amt > 0)
        {
            growDelay -= Main.deltaTime;
            if (growDelay <= 0)
            {
                // amt doubles as the count of vines still to grow, so vines grow from the last
                // kept index down and growth stops at zero.
                anim[amt - 1].Play("Play");
                Audio.PlaySound(grow);
                growDelay = (float)GD.RandRange(50, 80);
                amt--;
            }
        }
        for (int i = 0; i < cd.Count; i++)
        {
            cd[i] -= Main.deltaTime;
            if (cd[i] <= 0)
            {
                if (points[i].GetParent<Node2D>().Visible)
                {
                    Audio.PlaySound(shoot);
                    MoveAhead bul = (MoveAhead)BattleDR.NewBullet(bullet, points[i].GlobalPosition, null, false);
                    bul.speed = bul.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * 0.8f;
                    bul.Scale *= 0.75f;
                }
                // The cooldown resets even when the point is hidden. For example, GetCD 40 with
                // two extra roots gives 40*1.5 + 2*15 = 90.
                cd[i] = GetCD() * 1.5f + extraRoots * 15;
            }
        }
    }
    void Shake()
    {
        CameraController.Shake(5);
        Audio.PlaySound(wall);
    }
}
