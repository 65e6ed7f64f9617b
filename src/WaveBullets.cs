/*
 * Fires a fan of bullets on a repeating timer. A cooldown counts down each frame; when it runs
 * out, random templates from bullets are duplicated, parented under a holder node and placed at
 * this node. MoveAhead copies also get a velocity along their spread angle. The holder is resolved
 * once on entering the tree, while the cooldown and aim are refreshed for every wave.
 */
using Godot;
using System.Collections.Generic;

public partial class WaveBullets : Node2D
{

    [Export] public float delay = 30;
    [Export] public float variance = 5;

    [Export] private Node2D[] bullets;

    [Export] private NodePath holder;

    [Export] public float maxAngle = 35;
    [Export] public float angleVariance;
    [Export] public float speed = 1;
    [Export] public int skip = 2;
    [Export] public int skipVariance = 1;
    [Export] private int bulletsPerWave = 10;

    [Export] private Vector2 direction;
    [Export] private bool usePlayerDirection = true;

    [Export] private bool initialDelay;
    
    [Export] private AudioStream sound;
    [Export] private float soundVolume = 1;

    private Node2D actualHolder;
    
    private List<Node2D> bulletObjs = new();

    private float cd;
    private float angle;

    public override void _EnterTree()
    {
        // Without initialDelay, cd starts at zero, so the first wave fires on the first frame.
        if (initialDelay) cd = delay;
        angle = Mathf.Pi * 2 / maxAngle;
        
        // An unset or empty path makes the copies children of this node.
        if ( holder == null  || holder.IsEmpty || holder.ToString().Length < 1) actualHolder = this;
        else actualHolder = GetNode<Node2D>(holder);
        
    } 

    public override void _Process(double delta)
    {
        if (cd > 0) 
        {
            cd -= Main.deltaTime;
            return;
        }
        else
        {
            // The next wait is delay plus a random offset within variance.
            cd = delay + Main.RandomRange(-variance, variance);
        
        }

        // Without usePlayerDirection, the exported direction is used unchanged.
        if (usePlayerDirection) direction = GlobalPosition.DirectionTo(DWMenu.instance.soulBody.GlobalPosition);

        var extraSkip = Main.RandomRange(0, skipVariance);
        var gapStart = Main.RandomRange(0, bulletsPerWave);
        var angleOffset = Main.RandomRange(-angleVariance, angleVariance);

        if (sound != null) Audio.PlaySound(sound, soundVolume);

        // Local skip shadows the field: from the random index gapStart on, skip + extraSkip
        // slots stay empty, leaving one gap in the fan.
        for (int i = 0, skip = this.skip + extraSkip; i < bulletsPerWave + this.skip; i++)
        {
        if (skip > 0)
            {
                if(i >= gapStart) {skip--; continue; }
            }

            var bulletIndex = Main.RandomRange(0, bullets.Length-1);
            // t grows by 1/bulletsPerWave per slot and is not clamped: with bulletsPerWave 10 and
            // skip 2, i reaches 11 and t reaches 1.1.
            var t = (float)i/(bulletsPerWave);
            // The angle in degrees is t*maxAngle minus maxAngle/2 plus the offset; with maxAngle
            // 35, t 0 gives -17.5 and t 0.5 gives 0.
            var shotDir = direction.Rotated(Mathf.DegToRad(Mathf.Lerp(0, maxAngle, t) - maxAngle / 2 + angleOffset));

            bulletObjs.Add(bullets[bulletIndex].Duplicate() as Node2D);


            actualHolder.AddChild(bulletObjs[^1]);
            // Setting GlobalPosition after AddChild places the bullet at this emitter whatever the
            // holder's transform.
            bulletObjs[^1].GlobalPosition = GlobalPosition;
            Main.SetActive(bulletObjs[^1], true);
            // Only MoveAhead bullets get a velocity, which is direction rotated and scaled by
            // speed.
            if(bulletObjs[^1] is MoveAhead ma) ma.speed = shotDir * speed;
        }
        
    }
}
