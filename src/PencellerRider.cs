/*
 * Moves this rider left across the board, in a straight line toward a random height, then wraps it
 * back to the right edge to run again. Because the delay field is shared, each rider that starts
 * waits 60 longer than the one before. Speed builds up to a cap that gets lower as there are more
 * enemies. End puts back the z-index, resets the shared delay and graze state, and removes the
 * Graze flag.
 */
using Godot;
using Godot.Bridge;
public partial class PencellerRider : SupportBulletBase
{
    [Export]
    private CollisionShape2D hitbox;
    [Export]
    private AudioStream sound;
    [Export]
    private IBullet bullet;
    private readonly StringName grazing = "Graze";
    private float speed, wait;
    private Vector2 heading;
    /// <summary>
    /// Horizontal bound: the rider heads for x = -200 and is moved back to x = 200.
    /// </summary>
    private const float max = 200;
    private int zindex;
    private bool sounded;
    private static float delay;

    public override void Start()
    {
        entity.anim.Play("Walk");
        entity.anim.Stop();
        zindex = entity.ZIndex;
        // The original z-index is saved first so End can put it back.
        entity.ZIndex = 3996;
        entity.doTrail = true;
        hitbox.Disabled = false;
        GetTarget();
        // Stagger: the first rider waits 0, the second 60, the third 120.
        wait = delay;
        delay += 60; 
        if(entity.battleData.internalFlags.Contains(grazing))
        {
            // With 3 enemies this gives 15 + 15 = 30.
            bullet.grazeMercy = 15+BattleDR.current.enemies.Count*5;
        }
    }

    public override void Behavior()
    {
        if(wait > 0)
        {
            wait -= Main.deltaTime;
            return;
        }
        if(!sounded)
        {
            Audio.PlaySound(sound);
            sounded = true;
        }
        // The cap is 5 minus the enemy count, so with 2 enemies the speed grows by 0.075 per time
        // unit until it reaches 3.
        if(speed < 5-BattleDR.current.enemies.Count)
            speed+=Main.deltaTime*0.075f;
        
        if(entity.Position.X < -max)
        {
            entity.Position = new Vector2(max, entity.Position.Y);
            GetTarget();
            // Clearing this makes the sound play again at the start of the next pass.
            sounded = false;
            return;
        }
        entity.Position += heading * speed * Main.deltaTime;
    }

    private void GetTarget()
    {    
        // The target height is chosen within 0.75 of the board height above or below the center,
        // and the rider always aims at the left bound.
        heading = entity.Position.DirectionTo(new Vector2(-max, (float)GD.RandRange(-BattleDR.current.activeBoard.boardSize.Y,BattleDR.current.activeBoard.boardSize.Y)*0.75f));
        // Resetting this lets the bullet be grazed again on each pass.
        bullet.grazed = false;
    }

    public override void End()
    {
        entity.doTrail = false;
        hitbox.Disabled = true;
        sounded = false;
        speed = 0;
        entity.ZIndex = zindex;
        delay = 0;
        bullet.grazeMercy = 0;
        entity.battleData.internalFlags.Remove(grazing);
    }
}
