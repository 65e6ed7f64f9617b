using System.Collections;
using Godot;

/*
 *	Handles Honvich's attack and other things.
 *
 *	This is actual one of the easiest and more sucessful
 *	character attack patterns i have ever coded,
 *
 *	you have to make it as much a "fair game" as possible,
 *	and Honvich's attack feels the more fair.
 *
 *	Letters appear in straight kinda-like of a ripple Fan way,
 *	and will follow the soul until the next wave of letters appear.
*/

public partial class HonvichBehavior : SupportBulletBase
{
    #nullable disable
    private const float honvichVolume = 0.4f;
    private static readonly AudioStream laugh = GD.Load<AudioStream>("res://Audio/Sounds/bitdeeplaugh.wav");

    [Export] private PackedScene bookPrefab, bulletPrefab;
    private bool noAttack, laughed, hard;
    private Sprite2D book;
    public int distractCount;
    public readonly StringName distract = "Distract";

    /*
     *
     *	IS Behavior (Mercy state/specific)
     *
    */
    public override void Behavior()
    {
        // Set below once fleeing starts, so the flee sequence is never started twice.
        if (ProcessMode == ProcessModeEnum.Disabled)
            return;

        entity.Modulate = Main.colorWhite;
        if (entity.battleData.id != Entity.IDs.Honvich2)
        {
            // Only this enemy remains, so it flees instead of attacking.
            if (BattleDR.current.enemies.Count == 1)
            {
                BattleDR.current.events = Coroutine.Start(Flee(), entity);
                ProcessMode = ProcessModeEnum.Disabled;
                return;
            }
            
            // Distracted enemies do not attack.
            if (!noAttack && !entity.battleData.internalFlags.Contains(distract))
                busy = Coroutine.Start(Attack(), entity);
        }
    }

    public override void _Ready() => EndOfTurn += EndTurn;

    public override void Start() {}

    public override void End() {}

    private void EndTurn() => noAttack = false;

    /*
     * 
     *	ATTACK
     *
    */
    /// <summary>
    /// Three waves from the book, each a fan of letters towards the soul; five letters a wave once
    /// the fight is half won, three before. Honvich then waits for the next turn.
    /// </summary>
    private IEnumerator Attack()
    {
        noAttack = true;
        hard = entity.battleData.GetProgress() >= 0.5f;
        entity.anim.Play("Point");
        book = bookPrefab.Instantiate<Sprite2D>();
        BattleDR.current.activeBoard.AddChild(book);
        book.GlobalPosition = entity.GlobalPosition + entity.battleData.center + Vector2.Left * 20;
        int count = hard ? 5 : 3;
        for (int wave = 0; wave < 3; wave++)
        {
            Vector2 aim = book.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition);
            for (int i = 0; i < count; i++)
            {
                // Letters ripple out from the middle of the fan, 15 degrees apart.
                CreateWordBullet(bulletPrefab, book.GlobalPosition, i % 2 == 0, aim.Rotated(Mathf.DegToRad(15 * (i - (count - 1) / 2f))) * 0.85f);
                yield return Coroutine.Wait(5);
            }
            yield return Coroutine.Wait(hard ? 50 : 70);
        }
        book.QueueFree();
        entity.anim.Play("Idle");
    }

    public static MoveAhead CreateWordBullet(PackedScene prefab, in Vector2 pos,
                                            bool flip, Vector2? direction = null,
                                            float speed = 0.85f, float growTime = 30, float scale = 0.5f)
    {
        MoveAhead b = (MoveAhead)BattleDR.NewBullet(prefab, pos);

        RichTextLabel label = b.GetChild<RichTextLabel>(1);
        // Integer RandRange includes both ends, so one of six entries, 171 to 176, is picked.
        label.Text = Texts.common[GD.RandRange(171, 176)];
        // Starts invisible; GrowWordBullet scales it up to the given scale over growTime.
        b.Scale = Vector2.Zero;
        Coroutine.Start(GrowWordBullet(b, label, scale, growTime), b);

        if (!flip)
            b.RotationDegrees += 180;

        if (!direction.HasValue)
        {
            b.LookAt(BattleDR.current.soul.GlobalPosition);
            // Aimed at the soul at call time only. A given direction is used as the velocity
            // unchanged, and speed is then ignored.
            b.speed = b.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * speed;
        }
        else
        {
            b.LookAt(b.GlobalPosition + direction.Value);
            b.speed = direction.Value;
        }

        return b;
    }

    private static IEnumerator GrowWordBullet(Node2D bullet, RichTextLabel label, float size, float growTime)
    {
        bool sized = false;
        float time = 0;

        while (time <= growTime)
        {
            bullet.Scale = Vector2.Zero.Lerp(Vector2.One * size, time / growTime);
            yield return null;
            
            // Done once, after the first yield, using the label's size for the pivot and hitbox.
            // The hitbox spans the full width and 80% of the height, centred on the label.
            if (!sized)
            {
                label.PivotOffset = new Vector2(label.Size.X / 2, label.Size.Y / 2);

                CollisionShape2D hitbox = bullet.GetChild(0).GetChild<CollisionShape2D>(0);
                RectangleShape2D rect = new RectangleShape2D();
                hitbox.Shape = rect;
                hitbox.Position = label.PivotOffset;
                rect.Size = new Vector2(label.Size.X, label.Size.Y * 0.8f);
                sized = true;
            }

            time += Main.deltaTime;
        }
    }

    // BIT IS NOT HAPPY
    public IEnumerator Flee()
    {
        // ONE ENEMY?? ESCAPE!
        entity.anim.Play("Hurt");
        yield return TextSystem.Routine("HonvichStopFight", null);

        BattleDR.current.busy = Coroutine.Start(BattleDR.current.FinalizeBattle(null, false));
    }

    public override IEnumerator DoSupport()
    {
        // Honvich2 never supports, matching Behavior where it never attacks.
        if (entity.battleData.id == Entity.IDs.Honvich2)
            yield break;

        if (entity.battleData.internalFlags.Contains(distract))
            yield break;

        // Laughs on about 30% of turns, but never twice in a row; otherwise boosts every other
        // enemy.
        if (GD.RandRange(0, 100) < 30 && !laughed)
        {
            laughed = true;
            entity.anim.Play("Laugh");
            yield return HonvichLaugh();
        }
        else
        {
            Audio.PlaySound("snd_boost.wav");
            laughed = false;
            entity.anim.Play("Point");
            for (int i = 0; i < BattleDR.current.enemies.Count; i++)
            {
                if (BattleDR.current.enemies[i] != entity.battleData)
                {
                    BattleDR.current.enemies[i].atkMod = new int[] { 1, 15 };
                    Coroutine.Start(BattleDR.current.enemies[i].entity.Blink(Main.colorWhite, 10));
                }
            }

            BattleDR.DoDiag([Acts.GetNarration(99, entity.battleData)]);
            // Holds the turn until the narration queue is empty.
            while (BattleDR.current.diag.Count > 0)
                yield return null;
        }
    }

    public static IEnumerator HonvichLaugh()
    {
        // Three laughs 20 apart with 0.9, then three quicker ones 10 apart with 1.
        for (int i = 0; i < 3; i++)
        {
            Audio.PlaySound(laugh, honvichVolume, 0.9f);
            yield return Coroutine.Wait(20);
        }

        for (int i = 0; i < 3; i++)
        {
			Audio.PlaySound(laugh, honvichVolume, 1f);
			yield return Coroutine.Wait(10);
        }
    }
}
