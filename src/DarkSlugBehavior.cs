/*
 * Places a snail sprite at a random x on the top edge of the active board, then each Behavior call
 * counts down a random cooldown, fires a downward bullet from the snail and walks the snail toward
 * a random x. Start must run before Behavior, because it creates the snail and sets the target
 * that Behavior reads. After End clears the snail, Behavior does nothing. Flags read from the
 * entity's latest act make the attack faster when salted, and make the bullets green and
 * spare-granting when the act includes the request.
 */
using Godot;
using System;

public partial class DarkSlugBehavior : SupportBulletBase
{
    [Export] PackedScene snail;
    [Export] PackedScene bullet;

    float? target;

    float cd;

    Sprite2D snailObj;

    const float speed = 0.2f;

    bool heal;

    bool salted;

    public override void Behavior()
    {
        if (snailObj is not null)
        {
            if (cd > 0)
            {
                cd -= Main.deltaTime;
            }
            else
            {
                cd = GetCD();

                MoveAhead b = (MoveAhead)BattleDR.NewBullet(bullet, snailObj.GlobalPosition);

                b.speed = Vector2.Down * 1.2f;

                if (salted)
                {
                    b.speed *= 1.35f;
                    // A cooldown roll of 100 becomes 75, so salted snails fire more often.
                    cd *= 0.75f;
                }

                if (heal)
                {
                    b.Modulate = Main.colorGreen;
                    b.type = IBullet.Type.Green;
                    if (!salted)
                    {
                        b.SetMeta("Heal", 5);
                    }

                    b.OnHit += MercyBullet;

                    b.grazed = true;
                }
            }


            // Moves only while more than 5 units away; otherwise a new target is rolled.
            if (Mathf.Abs(target.Value - snailObj.Position.X) > 5)
            {
                snailObj.FlipH = target.Value > snailObj.Position.X;

                float speedMult = salted ? 1.2f : 1;

                if (target.Value > snailObj.Position.X)
                {
                    snailObj.Position += Vector2.Right * Main.deltaTime * speed * speedMult;
                }
                else
                {
                    snailObj.Position += Vector2.Left * Main.deltaTime * speed * speedMult;
                }
            }
            else
            {
                target = GetX();
            }
        }
    }

    public override void Start()
    {
        BattleDR.current.activeBoard.AddChild(snailObj = snail.Instantiate<Sprite2D>());

        snailObj.Position = new(GetX(), -BattleDR.current.activeBoard.boardSize.Y / 2);

        target = GetX();

        cd = GetCD();

        heal = entity.battleData.latestAct.Contains(Acts.IDs.SlugRequest);

        salted = entity.battleData.latestAct.Contains(Acts.IDs.SlugSalt);//Slug with salt
    }

    static float GetCD() => GD.RandRange(40, 120);

    /// <summary>
    /// Rolls between minus and plus the board width, halves it, then scales: a 200-wide board gives
    /// roughly -90 to 90.
    /// </summary>
    static float GetX(in float m = 0.9f) => (float)GD.RandRange(-BattleDR.current.activeBoard.boardSize.X, BattleDR.current.activeBoard.boardSize.X) / 2 * m;

    public override void End()
    {
        snailObj = null;
    }

    private void MercyBullet(Node bullet)
    {
        // Each heal bullet hit adds 15 spare, then removes that bullet.
        Acts.AddSpare(entity.battleData, 15, true, false);

        bullet.QueueFree();
    }
}
