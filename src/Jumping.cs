/*
 * Repeats a jump on the parent: Do starts a jump coroutine once the cooldown is zero and no jump
 * is running, and Tick lowers the cooldown only after the jump ends, so delay counts from landing.
 */
using Godot;

[GlobalClass]
public partial class Jumping : IBehaviour
{
    [Export] float height = 15;
    [Export] float time = 30;
    [Export] float delay = 20;
    [Export] float soundDist = 100;
    [Export] Entity.Animations jumpAnim = Entity.Animations.Jump;
    [Export] Entity.Animations stopAnim;
    [Export] AudioStream sound;

    Coroutine routine;
    float cd;

    public override void Do()
    {
        if(cd <= 0 && (routine == null || routine.done))
        {
            routine = Coroutine.Start(parent.Jump(height, time, jumpAnim.ToString()), parent);


            // Squared distances avoid a square root; with soundDist 100, the player must be under
            // 10000 squared units away.
            float dist = parent.GlobalPosition.DistanceSquaredTo(Player.entity.GlobalPosition);

            if(sound != null && Main.inEvent == null && parent.visibleTrigger?.IsOnScreen() == true && dist < soundDist * soundDist)
                Audio.PlaySound(sound);

            cd = delay;
        }
        else if (cd > 0 && routine?.done == true)
            parent.currentAnim = stopAnim;
    }

    public override void Tick()
    {
        if(cd > 0 && routine?.done == true)
            cd -= Main.deltaTime;
    }
}
