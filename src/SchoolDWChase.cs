/*
 * Runs a chase scene in which this node drifts left each physics frame, never settling more than
 * 100 units right of the camera, and fires a pool of bullet nodes that fly left and fade in. When
 * the player's WasHurt signal fires while the player is within 40 units horizontally, a coroutine
 * knocks the player and first follower left along a curve. All of this pauses while Main.inEvent
 * is set.
 */
using Godot;
using System;

public partial class SchoolDWChase : Node2D
{
    [Export] public Node2D[] bullets;
    [Export] public Node2D[] pos;
    public Entity[] entities;
    /// <summary>
    /// Countdown in Main.physisDelta units; when it reaches zero one hidden bullet is launched and
    /// it resets to a random 30–100.
    /// </summary>
    float cd;
    SignalAwaiter playerHurt;
    readonly StringName hurtAnim = "Hurt";
    readonly StringName surpriseAnim = "Surprise";

    System.Collections.IEnumerator Push()
    {
        Party.StopMoving(false);
        yield return null;
        Player.entity.anim.Play(hurtAnim);
        Player.instance.followers[0].anim.Play(surpriseAnim);

        Vector2 playerStart = Player.entity.GlobalPosition;
        Vector2 kStart = playerStart;
        float dur = 12.5f;
        Vector2 landing;
        Common.RayCast ray;
        // Moves the landing 20 units left per pass while the ray is blocked; if only the first
        // pass is blocked, landing is 40 left and dur is 17.5.
        do
        {
            landing = kStart + Vector2.Left * 20f;
            ray = Common.DoRaycast(kStart, landing, 1u, new Godot.Collections.Array<Rid> { Player.entity.GetRid(), Player.instance.followers[0].GetRid() });
            kStart = landing;
            dur += 2.5f;
        }
        while (ray != null);
        // Shared control point raised 15 units, so both bodies arc.
        Vector2 middlePoint = playerStart.Lerp(landing, 0.5f) + Vector2.Up * 15f;
        kStart = Player.instance.followers[0].GlobalPosition;
        for (float i = 0; i <= dur; i += Main.deltaTime)
        {
            float progress = Mathf.Min(i / dur, 1f);
            Player.instance.followers[0].GlobalPosition = Common.Beizier(kStart, middlePoint, landing + Vector2.Up, progress);
            Player.entity.GlobalPosition = Common.Beizier(playerStart, middlePoint, landing, progress);
            yield return null;
        }
        // Positions were set directly, so the follow trail is reset afterwards.
        Player.instance.ResetFollowStep();
    }

    public void DoPush()
    {
        Main.inEvent = Coroutine.Start(Push());
    }

    public override void _PhysicsProcess(double delta)
    {
        if (Main.inEvent != null)
        {
            return;
        }
        if (playerHurt == null)
        {
            // An awaiter completes only once, so a new one is made after each hurt.
            playerHurt = Player.instance.ToSignal(Player.instance, Player.SignalName.WasHurt);
        }
        if (playerHurt.IsCompleted)
        {
            if (Mathf.Abs(Player.entity.GlobalPosition.X - this.GlobalPosition.X) < 40f)
            {
                DoPush();
            }
            // Cleared even without a push so the next hurt is still caught.
            playerHurt = null;
            return;
        }
        this.GlobalPosition = this.GlobalPosition.Lerp(new Vector2(Mathf.Clamp(this.GlobalPosition.X - Main.physisDelta * 7, -9999f, CameraController.instance.GlobalPosition.X + 100f), this.GlobalPosition.Y), Main.physisDelta * 0.1f);
        if (cd > 0f)
        {
            cd -= Main.physisDelta;
        }
        for(int i = 0; i < bullets.Length; i++)
        {
            if (bullets[i].Visible)
            {
                bullets[i].Modulate = bullets[i].Modulate.Lerp(Main.colorWhite, 0.1f);
                bullets[i].GlobalPosition += Vector2.Left * 3.25f * Main.physisDelta;
                if (bullets[i].GlobalPosition.X < CameraController.instance.GlobalPosition.X - 200f)
                {
                    bullets[i].Visible = false;
                }
            }
            else if (cd <= 0f)
            {
                Audio.PlaySound("snd_arrow.wav");
                cd = Main.RandomRange(30, 100);
                bullets[i].GlobalPosition = this.GlobalPosition + new Vector2(40f, Main.RandomRange(-50, 50));
                bullets[i].Visible = true;
                // Starts invisible; the lerp above fades it to white.
                bullets[i].Modulate = Main.colorClear;
            }
        }
    }
}
