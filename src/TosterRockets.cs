/*
 * Runs a rocket attack in a battle. _Ready glides the caller's entity 140 units down to 60 above
 * this node, and _Process then fires volleys of three rockets on a cooldown. Each rocket is
 * tracked by a BulletData, and _Process updates it every frame while its node is valid. In hard
 * mode the cooldown is shorter and the entity also sends out a periodic blue-circle wave.
 */
using Godot;
using System.Collections.Generic;

public partial class TosterRockets : Node2D
{
    /// <summary>
    /// Holds the state of one rocket. State 0 drifts it to a point beside its launch spot, and
    /// state 1 flies it forward toward a target. A positive deviate marks a deflection after being
    /// shot; -100 means no deflection is active.
    /// </summary>
    public class BulletData
    {
        public TosterRockets parent;

        public MoveAhead obj;
        Vector2 target;
        int state;
        int hits;
        Node2D rotation;
        float deviate = -100;
        float cd;
        bool warn;

        public void SetUp(in bool left)
        {
            // Picks a point 40 units from the rocket, Up tilted by 10 to 45 degrees. A true flag
            // negates the angle, so the point leans left instead of right.
            target = obj.GlobalPosition + Vector2.Up.Rotated(Mathf.DegToRad(GD.RandRange(10, 45) * (left ? -1 : 1))) * 40;
            rotation = obj.GetChild<Node2D>(0);

            obj.OnDestroy += ExplodeOnDestroy;
            obj.OnShot += Shot;
        }
        public void Update()
        {
            // During a deflection, the countdown ends early once the rocket is within 5 of the
            // deflection point. When it ends, the rocket re-aims at the soul's position at that
            // moment.
            if (deviate > 0)
            {
                if (obj.GlobalPosition.DistanceTo(target) < 5) { deviate = 0; }
                else { deviate -= Main.deltaTime; }
                if (deviate <= 0)
                {
                    deviate = -100;
                    target = BattleDR.current.soul.GlobalPosition;
                }
            }

            if (state == 0)
            {
                // Easing by a fraction of the remaining gap slows the rocket near the point. The
                // cd cap of 60 forces state 1 even if it never gets within 5.
                obj.GlobalPosition = obj.GlobalPosition.Lerp(target, Main.deltaTime * 0.05f);
                obj.LookAt(target);
                cd += Main.deltaTime;

                if (obj.GlobalPosition.DistanceTo(target) < 5 || cd > 60)
                {
                    state = 1;
                    // This is a snapshot of the soul's position; the rocket does not follow the
                    // soul afterwards.
                    target = BattleDR.current.soul.GlobalPosition;
                    cd = 0;
                }
            }
            else
            {
                rotation.LookAt(target);
                // The child is aimed straight at the target, and the rocket's own rotation only
                // lerps toward it, so the rocket turns gradually.
                obj.GlobalRotationDegrees = Mathf.Lerp(obj.GlobalRotationDegrees, rotation.GlobalRotationDegrees, Main.deltaTime * 0.1f);

                cd += Main.deltaTime;

                float distance = obj.GlobalPosition.DistanceTo(target);
                // Full speed of 1.15 is cut only below 0.115 units of distance. While deflecting,
                // the speed is min(distance*10, 1.2) instead.
                float speed = 1.15f * Mathf.Min(1, distance * 10);
                if (deviate > 0)
                {
                    speed = Mathf.Min(distance * 10, 1.2f);
                }
                obj.GlobalPosition += obj.Transform.X * Main.deltaTime * speed;

                // The warning sound and red tint play once, and only on a homing run, not during a
                // deflection.
                if (!warn && distance < 20f && deviate <= 0)
                {
                    Audio.PlaySound(parent.warnSound);
                    obj.Modulate = Main.colorRed;
                    warn = true;
                }
                if (deviate <= 0)
                {
                    // Explodes on arrival or after cd passes 180. Explosion is skipped while the
                    // rocket is deflecting.
                    if (distance < 5 || cd > 180) { Explode(); }
                }
            }
        }
        void ExplodeOnDestroy(Node other)
        {
            Explode();
        }
        void Explode()
        {
            // A rocket with no HP left only leaves smoke. Otherwise it makes a blue circle that
            // its own one-second timer frees.
            if (obj.HP <= 0)
            {
                Node2D smoke = CommonEvents.BadExplosion(obj.GlobalPosition, 0.4f, parent, 20, 2);
                smoke.ZIndex = 4000;
                smoke.ProcessMode = ProcessModeEnum.Always;
            }
            else
            {
                Audio.PlaySound(parent.explodeSound);
                Node circle = BattleDR.NewBullet(parent.blueCircle, obj.GlobalPosition);
                CameraController.Shake();
                Timer timer = new Timer() { WaitTime = 1, Autostart = true, OneShot = true };
                circle.AddChild(timer);
                timer.Timeout += circle.QueueFree;
            }

            obj.QueueFree();
        }

        /// <summary>
        /// Called when the rocket is hit. If its HP is gone it explodes. Otherwise it is knocked 40
        /// units left or right within ±45 degrees, and its heading is flipped by 120 to 240
        /// degrees.
        /// </summary>
        public void Shot(Node other, Node other2)
        {
            if (obj.HP <= 0)
            {
                Explode();
                return;
            }

            deviate = 40;
            cd = 0;
            state = 1;
            hits++;

            target = obj.GlobalPosition + new Vector2((GD.RandRange(0, 1) == 0 ? -1 : 1), 0).Rotated(Mathf.DegToRad((float)GD.RandRange(-45, 45))) * 40;

            obj.GlobalRotationDegrees += GD.RandRange(120, 240);
        }
    }

    [Export] AudioStream launchSound;
    [Export] AudioStream explodeSound;
    [Export] AudioStream warnSound;
    [Export] PackedScene bullet;
    [Export] PackedScene blueCircle;

    float cd;
    float wavecd;
    Entity entity;

    bool hard;
    bool moveDone;
    Vector2 glideEnd;
    Vector2 glideStart;

    /// <summary>
    /// Launch offsets from the entity. Index 2 is also where the hard-mode wave starts.
    /// </summary>
    Vector2[] origins = new Vector2[] { new Vector2(-8, -32), new Vector2(8, -32), new Vector2(0, -40) };

    List<BulletData> bullets = new List<BulletData>();

    public override void _Ready()
    {
        entity = BattleDR.current.activeBoard.caller.entity;
        entity.Modulate = Main.colorWhite;

        Audio.PlaySound("snd_rocket_long.wav");
        // Hard mode starts once battle progress passes half.
        hard = entity.battleData.GetProgress() > 0.5f;
        Coroutine.Start(BattleDR.current.SwitchSoulRotation(180, true, true));

        entity.GlobalPosition = GlobalPosition + Vector2.Up * 200;
        entity.anim.Play("LaughFront");
        ((AnimationPlayer)entity.extras[5]).Play("Front");
        ((CanvasItem)entity.extras[4]).Visible = true;
        glideEnd = GlobalPosition + Vector2.Up * 60;
        glideStart = entity.GlobalPosition;
    }

    public override void _Process(double delta)
    {
        // Iterating backwards keeps RemoveAt from skipping the next entry.
        for (int i = bullets.Count - 1; i >= 0; i--)
        {
            if (!GodotObject.IsInstanceValid(bullets[i].obj))
            {
                bullets.RemoveAt(i);
                continue;
            }
            bullets[i].Update();
        }

        if (!moveDone)
        {
            // The glide takes 40 units of deltaTime, eased with SmoothStep.
            float progress = cd / 40f;
            entity.GlobalPosition = glideStart.Lerp(glideEnd, Mathf.SmoothStep(0, 1, progress));
            cd += Main.deltaTime;

            if (progress >= 1)
            {
                moveDone = true;
                // The timer is reused as the delay before the first volley.
                cd = 40;
                entity.ShakeAnimChange("FrontOpen", 10, 1, "snd_grab.wav");
                return;
            }
        }
        else
        {
            if (hard)
            {
                if (wavecd > 0)
                {
                    wavecd -= Main.deltaTime;
                }
                else
                {
                    Node2D holder = new Node2D();
                    AddChild(holder);
                    holder.GlobalPosition = entity.GlobalPosition + origins[2];
                    // The circle is drawn inside the scaled holder, which makes the wave 2.25
                    // times larger.
                    Node2D explosion = BattleDR.NewBullet(blueCircle, Vector2.Zero, holder, true);
                    holder.Scale *= 2.25f;
                    CameraController.Shake();
                    Timer timer = new Timer() { WaitTime = 1, Autostart = true, OneShot = true };
                    holder.AddChild(timer);
                    timer.Timeout += explosion.QueueFree;
                    wavecd = 60;
                }
            }

            if (cd > 0)
            {
                cd -= Main.deltaTime;
            }
            else
            {
                Shoot();
            }
        }
    }

    void Shoot()
    {
        // Since both integer bounds are inclusive, this is a 1-in-5 chance. When true, rockets 0
        // and 2 lean left; otherwise only rocket 2 does.
        bool left = GD.RandRange(0, 4) == 0;
        float offset = Main.RandomRange(-0.05f, 0.05f);
        for (int i = 0; i < 3; i++)
        {
            MoveAhead bullet = BattleDR.NewBullet(this.bullet, entity.GlobalPosition + origins[i], offset: offset);

            BulletData bulletData = new BulletData();
            bulletData.obj = bullet;
            if (left) { bulletData.SetUp(i != 1); }
            else { bulletData.SetUp(i > 1); }
            bulletData.parent = this;

            bullets.Add(bulletData);
        }

        Audio.PlaySound(launchSound);

        // start cooldown
        cd = 60;
        // Hard mode halves the cooldown between volleys.
        if (hard) { cd = 30; }
    }

    /// <summary>
    /// Hides the extra that _Ready made visible.
    /// </summary>
    public override void _ExitTree()
    {
        ((CanvasItem)entity.extras[4]).Visible = false;
    }
}
