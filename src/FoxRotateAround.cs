/*
 * Pulls the first enemy's entity under this node and eases it toward the bullet spawner. After 30
 * time units it enables the spawner once, toughening the wave when the enemy is weak or spared. On
 * exit it returns the entity to the battle node and restores its start position.
 */
using Godot;

public partial class FoxRotateAround : Node2D
{
    [Export] NodePath bulletSpawner, anim;
    [Export] WaveBullets wave;
    Entity entity;
    Node2D spawner;
    Vector2 start;
    AnimationPlayer aplayer;
    float cd;

    public override void _EnterTree()
    {
        spawner = GetNode<Node2D>(bulletSpawner);
        entity = BattleDR.current.enemies[0].entity;
        aplayer = GetNode<AnimationPlayer>(anim);
        entity.doTrail = true;
        start = entity.GlobalPosition;
        entity.Reparent(this, true);
        entity.anim.Play("FrontAtk");
        entity.Modulate = Main.colorWhite;
    }

    public override void _Process(double delta)
    {
        // Eases the entity toward the spawner each frame, closing a 0.15·deltaTime fraction of the
        // remaining gap.
        entity.GlobalPosition = entity.GlobalPosition.Lerp(spawner.GlobalPosition, Main.deltaTime * 0.15f);
        if (cd < 30f)
        {
            cd += Main.deltaTime;
            return;
        }
        if (cd < 1000f)
        {
            if(spawner.ProcessMode == ProcessModeEnum.Disabled)
            {
                spawner.ProcessMode = ProcessModeEnum.Inherit;
            }
            // Jumping cd past 1000 makes this one-time setup run only once, while the easing above
            // continues.
            cd = 1500f;
            if (BattleDR.current.enemies[0].HPPercent() < 0.6f || BattleDR.current.enemies[0].spare > 50)
            {
                wave.skip = 1;
                wave.skipVariance = 0;
                wave.delay = 35f;
                aplayer.Play("Anim");
            }
        }
    }

    public override void _ExitTree()
    {
        // The entity is reparented back before this node leaves, and its pre-attack position is
        // restored.
        entity.Reparent(BattleDR.current);
        entity.GlobalPosition = start;
    }
}
