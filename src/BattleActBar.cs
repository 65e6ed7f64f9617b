/*
 * Shows a battle action bar with a countdown time bar and up to six bullet icons. Activate sets
 * the time and bullet count and makes the bar visible. Each frame then shrinks the time bar until
 * the time runs out, when the timer-end signal fires.
 */
using Godot;

public partial class BattleActBar : Node2D
{
    [Export] Sprite2D[] bulletBount;
    [Export] Node2D TimeBar;
    [Export] Node2D bulletHolder;

    [Export] Node2D timeHolder;
    public int bullets = 0;

    public float currentTime = 0;
    public float maxTime = 0;

    public static BattleActBar instance;

    [Signal]
    public delegate void OnTimerEndEventHandler();
    [Signal]
    public delegate void OnBulletEndEventHandler();

    public override void _EnterTree()
    {
        // The static instance points at whichever bar entered the tree last.
        instance = this;
    }
    public override void _Process(double delta)
    {
        if (Visible)
        {
            if (timeHolder.Visible)
            {
                if (currentTime > 0)
                {
                    currentTime -= Main.deltaTime;
                }
                else
                {
                    EmitSignal(SignalName.OnTimerEnd);
                    // Turning off processing makes the signal fire only once, not on every frame
                    // after the time runs out.
                    ProcessMode = ProcessModeEnum.Disabled;
                }
                // The horizontal scale is twice the remaining fraction: with 3 of 6 seconds left,
                // 0.5 * 2 = 1.
                TimeBar.Scale = new Vector2(Mathf.Clamp(currentTime / maxTime, 0, 1) * 2, TimeBar.Scale.Y);
            }
        }
    }

    public void UpdateBullets()
    {
        // Needs at least six sprites. With bullets = 3, icons 0 to 2 are shown and 3 to 5 are
        // hidden.
        for (int i = 5; i >= 0; i--)
        {
            bulletBount[i].Visible = bullets > i;
        }
    }

    public void Activate(int bullets = 0, float time = 0)
    {
        currentTime = time;
        maxTime = time;
        // With zero bullets the icons are hidden and the stored bullet count is left unchanged.
        if (bullets == 0)
        {
            bulletHolder.Visible = false;
        }
        else
        {
            this.bullets = bullets;
            bulletHolder.Visible = true;
            UpdateBullets();
        }
        Visible = true;
    }
}
