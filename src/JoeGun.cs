/*
 * Has the caller's entity pose with a gun and lob yellow beans that burst into droplets where they
 * land. _EnterTree moves the entity to restPos, then _Process bobs it there and fires a volley of
 * one to three beans whenever cd runs out, pausing the countdown while the recoil move from Shoot
 * plays. Each bean is tracked with its arc, and ExplodeBean runs once that arc finishes.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class JoeGun : Node
{
    [Export] private PackedScene bulletPrefab, droppletPrefab;
    [Export] private AudioStream startSound, shootSound;
    public struct Beans
    {
        public IBullet bean;
        public Coroutine routine;
    }
    private List<Beans> bullets = new();
    private Entity entity;
    private float cd;
    private readonly Vector2 shootOffset = new(-40, -20);
    private float y, x;
    private Coroutine recoil;
    private Vector2 restPos;
    public override void _EnterTree()
    {
        entity = BattleDR.current.activeBoard.caller.entity;
        entity.Modulate = Main.colorWhite;
        Audio.PlaySound(startSound);
        entity.Shake(5, 1);
        entity.anim.Play("Gun");
        restPos = entity.GlobalPosition + Vector2.Right * 20;
        recoil = Coroutine.Start(Common.Move(entity, restPos, 30), this);
        // Beans land y below the board position, 4 pixels short of half its height, and up to x,
        // 45% of its width, to either side.
        y = BattleDR.current.activeBoard.boardSize.Y / 2 - 4;
        x = BattleDR.current.activeBoard.boardSize.X * 0.45f;
        cd = 30;
    }
    public override void _Process(double delta)
    {
        for(int i = bullets.Count -1; i >= 0; i--)
        {
            // A bean destroyed or drained of HP before landing is dropped without exploding.
            if(!GodotObject.IsInstanceValid(bullets [i].bean) || bullets [i].bean.HP <= 0)
            {
                bullets.RemoveAt(i);
                continue;
            }
            if(bullets[i].routine.done)
            {
                ExplodeBean(bullets [i].bean);
                bullets.RemoveAt(i);
            }
        }
        if(cd > 0)
        {
            // cd does not tick while a recoil move is still running; a null recoil does not block.
            if (recoil?.done == false) return;
            cd -= Main.deltaTime;
            // Eases the entity toward a spot that bobs up and down around restPos.
            entity.GlobalPosition = entity.GlobalPosition.Lerp(restPos + Vector2.Up * Common.SinOverTime(0.15f) * 40, Main.deltaTime * 0.1f);
            return;
        }
        // Volleys come a random 20 to 60 frames apart.
        cd = GD.RandRange(20, 60);
        Shoot();
    }
    void ExplodeBean(Node2D bean)
    {
        Audio.PlaySound(SoulBullet.impact);
        int n = GD.RandRange(2, 3);
        for(int i = 0; i < n; i++)
        {
            MoveAhead drop = (MoveAhead)BattleDR.NewBullet(droppletPrefab, bean.GlobalPosition);
            drop.lifeTime = 120;
            // Each droplet arcs toward a point up to 30 pixels to either side, passing lifeTime to
            // the arc, and Rotate gets 180 or -180 at random.
            Coroutine mv = Coroutine.Start(Common.Arc(drop, drop.GlobalPosition, GD.RandRange(30, 150), drop.GlobalPosition + Vector2.Right * GD.RandRange(-30, 30), drop.lifeTime), drop);
            Coroutine rot = Coroutine.Start(Common.Rotate(drop, 0, drop.lifeTime, GD.RandRange(0, 1) == 0 ? -180 : 180), drop);
        }
        bean.QueueFree();
    }
    void Shoot()
    {
        int n = GD.RandRange(1, 3);
        for(int i = 0; i < n; i++)
        {
            IBullet bullet = (IBullet)BattleDR.NewBullet(bulletPrefab, entity.GlobalPosition + shootOffset);
            Coroutine arc = Coroutine.Start(Common.Arc(bullet, bullet.GlobalPosition, GD.RandRange(30, 140), BattleDR.current.activeBoard.GlobalPosition + new Vector2((float)GD.RandRange(-x, x), y), GD.RandRange(90, 130)), bullet);
            bullet.type = IBullet.Type.Yellow;
            bullet.Modulate = Main.colorYellow;
            bullets.Add(new Beans { bean = bullet, routine = arc });
        }
        Audio.PlaySound(shootSound);
        // Recoil moves the entity toward a point 20 pixels right of where it stands; the lerp in
        // _Process then eases it back toward restPos.
        recoil = Coroutine.Start(Common.Move(entity, entity.GlobalPosition + Vector2.Right * 20, 15, start: entity.GlobalPosition), this);
    }
}
