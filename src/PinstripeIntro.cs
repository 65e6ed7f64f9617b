/*
 * Spawns a short row or arc of bullets above the board's calling entity, fades and spins them in,
 * then fires them one by one at the soul before ending the turn. LateStart creates the bullets and
 * starts one BulletIntro coroutine per bullet, each with a longer delay, and keeps the last one in
 * busy. _Process is a state machine: state 0 waits for that intro, state 1 launches the front
 * bullet after each cooldown while the rest track the soul, and state 2 waits for the last
 * BulletFly before zeroing the board timer and disabling itself.
 */
using System.Collections;
using System.Collections.Generic;
using Godot;

public partial class PinstripeIntro : Node
{
    private List<MoveAhead> bullets = new List<MoveAhead>();
    [Export] private PackedScene bulletPrefab;
    [Export] private AudioStream launchSound, appearSound;
    private float cd;
    private Entity entity;
    private byte state;
    private bool first, hard;
    private int amt;
    private Coroutine busy;

    /// <summary>
    /// Setup runs through CallDeferred, at the end of the current frame, rather than inside _Ready.
    /// </summary>
    public override void _Ready() => CallDeferred(MethodName.LateStart);

    
    private void LateStart()
    {
        entity = BattleDR.current.activeBoard.caller.entity;
        entity.Modulate = Main.colorWhite;
        hard = entity.battleData.GetProgress() >= 0.5f;
        first = BattleDR.current.turn == 0;
        // An infinite timer keeps the board open until state 2 sets it back to 0.
        BattleDR.current.activeBoard.timer = float.PositiveInfinity;
        amt = first ? 2 : 6;
        for (int i = 0; i < amt; i++)
        {
            // The first turn places two bullets 30 units left and right. Later turns place six
            // bullets 30 units out at 0°, 30°, …, 150°, rotating Up clockwise toward the right.
            // All offsets are raised a further 25 units.
            Vector2 offset = first
                ? (i == 0 ? Vector2.Left : Vector2.Right) * 30f
                : Vector2.Up.Rotated(Mathf.DegToRad(i * 30f)) * 30f;
            MoveAhead bullet = (MoveAhead)BattleDR.NewBullet(bulletPrefab, entity.GlobalPosition + offset + Vector2.Up * 25f);
            bullets.Add(bullet);
            bullet.Modulate = Main.colorClear;
            bullet.Scale = Vector2.One * 1.25f;
            if (first) bullet.type = IBullet.Type.Orange;
            else bullet.type = GD.RandRange(0, 1) == 0 ? IBullet.Type.Blue : IBullet.Type.Orange;
            // Delays are 0 and 30 on the first turn, or 0, 15, …, 75 otherwise, so busy ends up
            // holding the last-starting intro.
            busy = Coroutine.Start(BulletIntro(bullet, i * (first ? 30 : 15)), this);
        }
    }

    public override void _Process(double delta)
    {
        if (cd > 0)
        {
            cd -= Main.deltaTime;
            // While counting down in state 1, remaining bullets keep facing the soul. In hard mode
            // their colour drifts toward white a little each frame.
            if (state == 1)
                for (int i = 0; i < bullets.Count; i++)
                {
                    bullets[i].LookAt(BattleDR.current.soul.GlobalPosition);
                    if (hard) bullets[i].Modulate = bullets[i].Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.075f);
                }
            return;
        }

        switch (state)
        {
            case 0:
                // A null busy also lets this pass.
                if (busy?.done == false) return;
                cd = 30f;
                state = 1;
                break;
            case 1:
                busy = Coroutine.Start(BulletFly(bullets[0]), this);
                bool wasBlue = bullets[0].type == IBullet.Type.Blue;
                bullets.RemoveAt(0);
                if (bullets.Count == 0)
                {
                    state = 2;
                    break;
                }
                // For example, a blue bullet followed by an orange one gets 45–65 instead of
                // 30–50, adding a longer gap before the faster orange shot.
                cd = first ? 40f : GD.RandRange(30, 50);
                if (wasBlue && bullets.Count > 0 && bullets[0].type == IBullet.Type.Orange) cd += 15;
                break;
            case 2:
                if (busy?.done == false) return;
                BattleDR.current.activeBoard.timer = 0f;
                ProcessMode = ProcessModeEnum.Disabled;
                break;
        }
    }

    private void Shoot() { }

    private IEnumerator BulletIntro(MoveAhead bullet, float delay)
    {
        if (delay > 0) yield return Coroutine.Wait(delay);
        Audio.PlaySound(appearSound);
        float t = 0f, total = 40f;
        // Runs one unit past total so progress reaches exactly 1 and the final colour and 110° rotation
        // are applied.
        while (t <= total + 1)
        {
            float progress = Mathf.Min(1f, t / total);
            bullet.GlobalRotationDegrees = Mathf.Lerp(360f, 110f, progress);
            bullet.Modulate = Main.colorClear.Lerp(bullet.type == IBullet.Type.Blue ? Main.colorCyan : Main.colorOrange, progress);
            yield return null;
            t += Main.deltaTime;
        }
        // The extra wait in hard mode delays busy.done, so state 0 holds longer.
        if (hard) yield return Coroutine.Wait(30f);
    }

    private IEnumerator BulletFly(MoveAhead bullet)
    {
        Audio.PlaySound(launchSound);
        bullet.AddChild(new TrailLite
        {
            target = bullet.GetChild<Sprite2D>(0),
            Modulate = bullet.Modulate
        });
        // Orange bullets move at 7 and blue at 4 along the direction to the soul.
        bullet.speed = bullet.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * (bullet.type == IBullet.Type.Orange ? 7 : 4);
        bullet.LookAt(BattleDR.current.soul.GlobalPosition);
        VisibleOnScreenNotifier2D notifier = new VisibleOnScreenNotifier2D();
        bullet.AddChild(notifier);
        // Skips one frame before the first IsOnScreen check.
        yield return null;
        float time = 140f;
        // The coroutine ends when the bullet leaves the screen or after 140 time units, whichever
        // comes first. State 2 waits on this.
        while (time > 0 && notifier.IsOnScreen())
        {
            time -= Main.deltaTime;
            yield return null;
        }
    }
}
