/*
 * Runs an attack in which carts drop one at a time beside the first enemy, which punches each one
 * leftward. _EnterTree sets the cart count, the wind-up length and the slide speed from the
 * enemy's battle progress. _Process starts the CartPunch coroutine whenever none is running, so
 * carts come strictly one after another. CartPunch adds each punched cart to the shared carts
 * list, which _Process slides and culls, and it sets allDone after the last cart.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class BearingCart : Node2D {
    [Export] Node2D cartBase, entityPos, cartPos;
    List<Node2D> carts = new();
    Entity entity;
    int amt, state;
    float delay, cartSpeed;
    bool allDone;
    const float fallTime = 35f;
    Coroutine routine;

    public override void _EnterTree() {
        entity = BattleDR.current.enemies[0].entity;
        entity.Modulate = Main.colorWhite;
        entity.GlobalPosition = entityPos.GlobalPosition;
        float prog = entity.battleData.GetProgress();
        // Past half progress the attack is harder: 5 carts, a 20-unit wind-up shake and a slide
        // speed of 2.75; otherwise it uses 3 carts, 40 and 2.
        amt = prog > .5f ? 5 : 3;
        delay = prog > .5f ? 20 : 40;
        cartSpeed = prog > .5f ? 2.75f : 2f;
    }

    public override void _Process(double delta) {
        // This is rewritten every frame so the board timer cannot run out mid-attack; it is set to
        // 0 only after all carts are punched and have slid off.
        BattleDR.current.activeBoard.timer = 999999f;
        // The loop walks backwards so that RemoveAt does not skip the cart after a removed one.
        for(int i = carts.Count-1; i >= 0; i--) {
            carts[i].GlobalPosition += Vector2.Left * Main.deltaTime * cartSpeed;
            if(carts[i].Position.X < -200f) {
                carts[i].QueueFree();
                carts.RemoveAt(i);
            }
        }
        if(!IsInstanceValid(BattleDR.current.activeBoard)) {
            QueueFree();
            return;
        }
        if(routine == null || routine.done) {
            if(allDone) {
                if(carts.Count == 0) {
                    BattleDR.current.activeBoard.timer = 0f;
                }
            } else {
                routine = Coroutine.Start(CartPunch());
            }
        }
    }

    IEnumerator CartPunch() {
        Vector2 cartStart = cartPos.GlobalPosition + Vector2.Up * 300f;
        Node2D cart = BattleDR.NewBullet(cartBase, cartStart, this, false);
        // One child bullet of the cart is made yellow, the type a SoulBullet can damage and
        // destroy.
        int yellowIndex = Main.RandomRange(2, 4);
        IBullet yellowBullet = cart.GetChild<IBullet>(yellowIndex, false);
        yellowBullet.Modulate = Main.colorYellow;
        yellowBullet.type = IBullet.Type.Yellow;
        Audio.PlaySound("snd_arrow.wav");
        for(float t = 0, d = fallTime; t <= d; t += Main.deltaTime) {
            cart.GlobalPosition = cartStart.Lerp(cartPos.GlobalPosition, t/d);
            yield return null;
        }
        cart.GlobalPosition = cartPos.GlobalPosition;
        Audio.PlaySound("snd_bump_ch1.wav");
        for(float t = 0, d = 5f; t < d; t += Main.deltaTime) {
            yield return null;
        }
        Audio.PlaySound("snd_noise.wav").Bus = "Reverb";
        entity.anim.Play("Punch0");
        entity.Shake(delay);
        while(entity.shake > 0) {
            yield return null;
        }
        entity.anim.Play("Punch1");
        Audio.PlaySound("snd_impact_ch1.wav");
        CameraController.Shake(5f, 1f);
        carts.Add(cart);
        for(float t = 0, d = 20; t < d; t += Main.deltaTime) {
            yield return null;
        }
        entity.anim.Play("Idle");
        amt --;
        if(amt <= 0)
            allDone = true;
    }
}
