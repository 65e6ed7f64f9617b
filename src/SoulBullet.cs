/*
 * Moves a player shot along dir and resolves hits against IBullet nodes whose areas it enters.
 * Yellow bullets lose one HP and fade out through DestroyBullet at zero; Block bullets only stop
 * the shot; other types let it pass. Each shot removes itself from the battle's shots list when it
 * leaves the tree.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Runtime;

public partial class SoulBullet : Sprite2D {
    public static readonly AudioStream impact = GD.Load<AudioStream>("res://Audio/Sounds/snd_bomb.wav"), blocked = GD.Load<AudioStream>("res://Audio/Sounds/snd_bell_ch1.wav");
    [Export] Area2D area;
    public Vector2 dir = Vector2.Right;

    public override void _Ready() {
        area.AreaEntered += Collide;
    }

    public override void _Process(double delta) {
        GlobalPosition += dir * Main.deltaTime * 2f;
    }

    void Collide(Node other) {
        // The hit area is a child of the bullet, so its parent carries the type and HP.
        if(other.GetParent() is IBullet b) {
            if(b.type == IBullet.Type.Yellow) {
                b.HP--;
                b.EmitSignal(IBullet.SignalName.OnShot, this, b);
                if(b.HP <= 0) {
                    Coroutine.Start(DestroyBullet(b), b);
                } else {
                    b.ShotAt();
                }
                // A hit gives 1 TP, never above 100, and only after the 10-unit cooldown has run
                // out.
                if(BattleDR.current.TP < 100 && BattleDR.current.grazeCD <= 0) {
                    BattleDR.current.TP ++;
                    BattleDR.current.grazeCD = 10f;
                }
                Audio.PlaySound(impact);
                QueueFree();
            } else if(b.type == IBullet.Type.Block) {
                Audio.PlaySound(blocked);
                QueueFree();
            }
        }
    }

    static System.Collections.IEnumerator DestroyBullet(Node2D bullet) {
        if(!IsInstanceValid(bullet))
            yield break;
        // Processing is disabled so the dying bullet stops updating while it fades and grows to
        // double scale over 15 units.
        bullet.ProcessMode = ProcessModeEnum.Disabled;
        Vector2 s = bullet.Scale, ts = s * 2;
        Color c = bullet.Modulate;
        bullet.EmitSignal(IBullet.SignalName.OnDestroy, bullet);
        for(float t = 0, d = 15f; t < d; t += Main.deltaTime) {
            if(!IsInstanceValid(bullet))
                yield break;
            bullet.Modulate = c.Lerp(Main.colorClear, t/d);
            bullet.Scale = s.Lerp(ts, t/d);
            yield return null;
        }
        if(!IsInstanceValid(bullet))
            yield break;
        bullet.QueueFree();
    }

    public override void _ExitTree() {
        BattleDR.current.shots.Remove(this);
    }
}
