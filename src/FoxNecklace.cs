/*
 * Animates a necklace bullet along a Bézier arc between three point nodes, tilting it from -45° to
 * 45° and stringing two chains from fixed anchors to it. Swing reverses direction and sprite
 * facing, and sometimes toggles the bullet between normal and blue.
 */
using Godot;
using System;

public partial class FoxNecklace : Node2D
{
    [Export] NodePath necklaceObj;
    [Export] NodePath chainHolder, pointHolder;
    Node2D[] points;
    [Export] Node2D[] bullets;
    [Export] float delay = 45f, variance = 10f;
    [Export] float time = 120f;
    [Export] float bulletSpeed = 0.4f;
    Node2D necklace;
    AnimatedSprite2D sprite;
    IBullet necklaceData;
    /// <summary>
    /// Holds both chains: indices 0–5 run from chainPoint1, and 6–11 from chainPoint2.
    /// </summary>
    Node2D[] chain = new Node2D[chainLength * 2];
    float cd;
    float bcd;
    float sd = 15f;
    Vector2 chainPoint1 = new Vector2(25f, -130f);
    Vector2 chainPoint2 = new Vector2(-25f, -130f);
    const int chainLength = 6;
    const float angle = -45f;
    int flipCD;
    bool back, mid;
    public override void _EnterTree()
    {
        // For a first enemy below 60% HP or with spare above 50, timings tighten: delay 45 becomes
        // 22.5, time 120 becomes 96, and bullet speed rises by 10%.
        if (BattleDR.current.enemies[0].HPPercent() < 0.6f || BattleDR.current.enemies[0].spare > 50)
        {
            delay *= 0.5f;
            time *= 0.8f;
            bulletSpeed *= 1.1f;
        }
        necklaceData = GetNode<IBullet>(necklaceObj);
        necklace = GetNode<Node2D>(necklaceObj);
        sprite = necklace.GetChild<AnimatedSprite2D>(1);
        bcd = delay;
        Node holder = GetNode(chainHolder);
        for (int i = 0; i < chain.Length; i++)
        {
            chain[i] = holder.GetChild<Node2D>(i);
        }
        // The anchors are converted to world space once, so they stay put if this node moves
        // later.
        chainPoint1 = ToGlobal(chainPoint1);
        chainPoint2 = ToGlobal(chainPoint2);
        holder = GetNode(pointHolder);
        points = new Node2D[holder.GetChildCount()];
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = holder.GetChild<Node2D>(i);
        }
        UpdatePos();
    }

    void UpdatePos()
    {
        // With cd 0, t is 0 and the necklace sits on points[0]. Halfway through (cd = time/2), t
        // is 0.5.
        float t = Mathf.SmoothStep(0, 1, cd / time);
        necklace.GlobalPosition = Common.Beizier(points[0].GlobalPosition, points[1].GlobalPosition, points[2].GlobalPosition, t);
        necklace.Rotation = Mathf.LerpAngle(Mathf.DegToRad(angle), Mathf.DegToRad(-angle), t);
        for (int i = 0; i < chainLength; i++)
        {
            // The link fraction runs 0, 1/6 … 5/6, so the last link stops short of the necklace.
            float at = (float)i / (float)chainLength;
            chain[i].GlobalPosition = chainPoint1.Lerp(necklace.GlobalPosition, at);
            chain[i + chainLength].GlobalPosition = chainPoint2.Lerp(necklace.GlobalPosition, at);
        }
    }

    void Mid()
    {
        mid = true;
        Audio.PlaySound("snd_swing.wav");
    }

    void Swing()
    {
        mid = false;
        necklaceData.grazed = false;
        back = !back;
        sprite.FlipH = !sprite.FlipH;
        // flipCD starts at 0, so the first Swing always toggles the type. After a toggle it is
        // reset to 2, which forces another toggle within two swings.
        flipCD--;
        if (Main.RandomRange(0, 3) == 0 || flipCD <= 0)
        {
            necklaceData.type = necklaceData.type == IBullet.Type.Normal ? IBullet.Type.Blue : IBullet.Type.Normal;
            necklace.Modulate = necklaceData.type == IBullet.Type.Blue ? Main.colorCyan : Main.colorWhite;
            Audio.PlaySound("snd_victor.wav");
            flipCD = 2;
        }
    }
}
