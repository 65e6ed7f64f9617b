/*
 * Runs a battle support entity that fires bullets from its cannon at the soul's current position
 * and flashes its label through a three-step warning; End resets its cannon, state, cooldown and
 * position and clears the static recording reference shared by every instance.
 */
using Godot;

public partial class DarkSentinelBehavior : SupportBulletBase
{
    [Export] private Node2D bullet;
    [Export] private AudioStream shootSound;
    [Export] private AudioStream cannonSound;
    [Export] private AudioStream recordSound;
    [Export] private AudioStream playbackSound;
    [Export] private AudioStream warningSound;
    [Export] private Sprite2D cannon;
    [Export] private Node2D bulletPoint;

    private Vector2 offset = new(29, 0);
    private Vector2 shootscale = new(0.8f, 1.5f);
    private static DarkSentinelBehavior recording;
    private static float delay = 0f;
    private Sprite2D soulCopy;
    private Label recordLabel;

    private float cd;
    private byte state;
    private Vector2 startPos;
    private Coroutine warning;

    private void SetLabelText(in string text)
    {
        recordLabel.Text = text;

        recordLabel.AddThemeFontSizeOverride("theme_override_font_sizes/font_size", 10);
        // Centers the label horizontally by subtracting half its width, and sets it half the board
        // height plus 20 above its parent's origin.
        recordLabel.Position = new(-recordLabel.Size.X / 2, -BattleDR.current.activeBoard.boardSize.Y / 2 - 20);
    }

    private void Shoot()
    {
        cannon.Scale = shootscale;
        Audio.PlaySound(shootSound, 1, 0.7f);
        MoveAhead newBullet = (MoveAhead)BattleDR.NewBullet(bullet, bulletPoint.GlobalPosition);
        // The unit direction is scaled by 2 with exactly one enemy, otherwise by a random 1.2 to
        // 1.5.
        newBullet.speed = newBullet.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * (BattleDR.current.enemies.Count == 1 ? 2 : (float)GD.RandRange(1.2f, 1.5));
        entity.Shake(7, 3);
        // 60 * 3 gives a lifetime of 180.
        newBullet.lifeTime = 60 * 3;
        newBullet.ZIndex = 4000;
        // GetChild<Area2D>(1) requires the bullet's second child to be an Area2D.
        CollisionObject2D bulletCol = newBullet.GetChild<Area2D>(1);
        bulletCol.CollisionLayer = 4;
        bulletCol.CollisionMask = bulletCol.CollisionLayer;
    }

    private System.Collections.IEnumerator Warning()
    {
        // Loops three times, switching the label to yellow, white, then yellow, with a wait of 15
        // after each sound.
        for (int i = 0; i < 3; i++)
        {
            Audio.PlaySound(warningSound);
            recordLabel.Modulate = i % 2 == 0 ? Main.colorYellow : Main.colorWhite;
            yield return Coroutine.Wait(15);
        }
    }

    public override void End()
    {
        cannon.Offset = Vector2.Zero;
        state = 0;
        cd = 0;
        entity.Position = startPos;
        // Cleared without checking whether this instance set it.
        recording = null;
    }
}
