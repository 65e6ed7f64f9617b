/*
 * Runs one party member's timed attack bar: the bar slides left from a random start, and the hit
 * is judged by how close it sits to -28 when Activate is called, either by a press or
 * automatically once it passes missX. Activate starts the DoAttack coroutine, which plays the
 * swing and its sounds, spawns particles partway through, deals damage through
 * BattleDR.current.DoDamage, then restores the idle animation and frees the node.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using static Battlers;

public partial class AttackActionCommand : Sprite2D
{
    static List<AttackActionCommand> all = new();
    static List<AttackActionCommand> other = new();
    [Export] public Sprite2D bar;
    public Battlers linked;
    public static bool same;
    public bool active;
    AttackActionCommand together;
    /// <summary>
    /// Alpha 0 means the bar fades out as its colour lerps toward this over the swing.
    /// </summary>
    static readonly Color bright = new Color(20, 20, 20, 0);
    static readonly Color critical = new Color(1, 20, 1, 0);
    const float speed = 2;
    public static float actionCD;
    public const float dist = 15;
    public const float missX = -45;
    public const float crit = .95f;
    public override void _EnterTree()
    {
        Modulate = Main.instance.partyColors[linked.internalID];
        // The start offset is random between 75 and 150, so the time left to react differs on each
        // attack.
        bar.Position = new(Main.RandomRange(75, 150), 0);
    }
    public override void _Process(double delta)
    {
        bar.Position += Vector2.Left * Main.deltaTime * speed;
        // Reaching missX triggers the attack on its own, and DoAttack then counts it as a miss.
        if (bar.Position.X <= missX) Activate();
    }
    public void Activate()
    {
        // Guards against a second coroutine for the same bar; disabling processing stops the bar
        // moving once judged.
        if (active) return;
        active = true;
        Coroutine.Start(DoAttack());
        ProcessMode = ProcessModeEnum.Disabled;
    }
    IEnumerator DoAttack()
    {
        linked.entity.anim.Play();
        bool miss = !active || bar.Position.X >= 35 || bar.Position.X <= missX;
        bool particlesShown = false;
        // Damage falls off linearly over 60 units from -28: at X = -28 it is 1, at X = 2 it is
        // 0.5, and 60 or more away it is 0.
        float damageFrac = 1 - Mathf.Clamp(Mathf.Abs(-28 - bar.Position.X), 0, 60) / 60f;
        if (actionCD <= 0)
            Audio.PlaySound("snd_laz_c_ch1.wav");
        // Only a distance of 3 or less from -28, so X between -31 and -25, reaches 0.95 and gains
        // the 1.15 boost.
        if (damageFrac >= AttackActionCommand.crit)
        {
            if (actionCD <= 0)
                Audio.PlaySound("snd_criticalswing_ch1.wav");
            damageFrac *= 1.15f;
        }

        // Sounds play only while actionCD is zero or below, so attacks judged soon after this one
        // are silent.
        actionCD = 3;
        for (float t = 0; t < AttackActionCommand.dist; t += Main.deltaTime)
        {
            if (!miss) bar.Scale = new Vector2(1, 1).Lerp(new(1.5f, 2), t / 10);
            // Here particlesShown only makes the particle block run once, five units into the
            // swing.
            if (t >= 5 && !particlesShown)
            {
                if (BattleDR.current.enemies.Count <= 0)
                {
                    QueueFree();
                    yield break;
                }
                // The enemy index is checked against the current list because enemies can be
                // removed during the swing.
                if (linked.selectedAction[1] < BattleDR.current.enemies.Count)
                {
                    Main.Particle("AttackShine", linked.atkPartOffset, parent: linked.entity);
                    Main.Particle(Party.party[linked.internalID].hitPart, BattleDR.current.enemies[linked.selectedAction[1]].GetCenter(), parent: BattleDR.current.enemies[linked.selectedAction[1]].entity);
                }
                particlesShown = true;
            }
            bar.SelfModulate = Main.colorWhite.Lerp(miss ? Main.colorClear : damageFrac >= AttackActionCommand.crit ? AttackActionCommand.critical : AttackActionCommand.bright, t / AttackActionCommand.dist);
            yield return null;
        }
        bar.Visible = false;
        if (linked.selectedAction[1] < BattleDR.current.enemies.Count && BattleDR.current.enemies.Count > 0)
            BattleDR.current.DoDamage(linked, BattleDR.current.enemies[linked.selectedAction[1]], damageFrac, miss);

        // A short wait after the damage keeps the attack animation showing before idle.
        for (float t = 0; t < 30; t += Main.deltaTime)
            yield return null;
        linked.entity.currentAnim = Entity.Animations.BattleIdle;
        QueueFree();
    }
}
