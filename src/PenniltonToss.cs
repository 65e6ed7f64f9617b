/*
 * Runs a battle attack in which a small coin is tossed up and swapped for a big coin that sinks
 * toward the floor while the player's shots knock it back up. _Process steps a state machine: 0
 * waits, 1 lifts the small coin, 2 lets the big coin sink and drift toward a random X, and 3
 * bounces it upward after it strikes the floor before returning to 2. shootCD, moveCD and shardCD
 * count down by Main.deltaTime each frame. The big coin's OnShot event drives the knock-backs, and
 * its OnDestroy event ends the attack.
 */
using Godot;
using Godot.Collections;

public partial class PenniltonToss : Node2D
{
    [Export] Node2D smallCoin;
    [Export] IBullet bigCoin;
    [Export] PackedScene shards;

    [Export] AudioStream tossSound;
    [Export] AudioStream bigCoinSound;
    [Export] AudioStream soundCrash;
    [Export] AudioStream coinBreakSound;

    /// <summary>
    /// After End this is 999, which matches no case, so the switch does nothing.
    /// </summary>
    int state = 0;
    /// <summary>
    /// x is the X position the big coin drifts toward.
    /// </summary>
    float cd = 0, x = 0;
    float shootCD = 0;
    /// <summary>
    /// y is added to the coin's Y on every MoveCoin call, so positive values sink it and negative
    /// values lift it.
    /// </summary>
    float y = 0, moveCD;
    float shardCD;
    /// <summary>
    /// Once set this is never cleared, so after the coin first passes Y -100 it can no longer be
    /// pushed back above -100.
    /// </summary>
    bool clamp;
    Vector2 coinLastPos;
    Entity entity;

    public override void _Ready()
    {
        entity = BattleDR.current.activeBoard.caller.entity;
        entity.Modulate = Main.colorWhite;
        entity.anim.Play("CoinFlip1");
        bigCoin.OnDestroy += End;
        bigCoin.OnShot += OnHit;
        Coroutine.Start(BattleDR.current.SwitchSoulRotation(180, true, true));
    }
    public override void _Process(double delta)
    {
        BattleDR.current.activeBoard.timer = 100;
        if (shootCD > 0)
            shootCD -= Main.deltaTime;
        if (moveCD > 0)
            moveCD -= Main.deltaTime;
        if (shardCD > 0)
            shardCD -= Main.deltaTime;

        //The hardest part of this bullet.
        if (state < 2 || !clamp) BattleDR.current.shootCD = 2;

        switch (state)
        {
            //Wait for 60 frames
            case 0:
                if (cd < 60) cd += Main.deltaTime;
                else
                {
                    cd = 0;
                    Audio.PlaySound(tossSound);
                    entity.anim.Play("CoinFlip2");
                    smallCoin.GlobalPosition = entity.GlobalPosition + new Vector2(-17, -30);
                    state = 1;
                }
                break;

            //Let it go up until it reaches Y: -150
            case 1:
                smallCoin.Position += (Vector2.Up) * Main.deltaTime * 1.5f;
                if (smallCoin.Position.Y < -150)
                {
                    smallCoin.Visible = false;
                    state = 2;
                    Audio.PlaySound(bigCoinSound, pitch: .7f).Bus = Audio.reverbBus;
                    bigCoin.Position = new(0, -150);
                }
                break;

            //The Big Coin part, will Let the player go around until it touches the floor.
            case 2:
                // Holding shootCD at 2 while the coin is high stops OnHit from knocking it up any
                // further.
                if (bigCoin.Position.Y < -110) shootCD = 2;

                //Cannot move for X frames after it gets hit
                if (moveCD <= 0)
                    y = Mathf.Clamp(y + Main.deltaTime * .02f, -1, 1.5f);

                if (bigCoin.Position.Y > -100)
                    clamp = true;

                // Only lifts the coin back to -100 if a hit pushed it higher; its downward
                // movement is not limited.
                if (clamp)
                    bigCoin.Position = new(bigCoin.Position.X, Mathf.Clamp(bigCoin.Position.Y, -100, 999));

                MoveCoin();

                //On floor
                if (bigCoin.Position.Y > 30)
                {
                    // Floor contact: the coin gets a new target X and bounces for 50 units of cd.
                    CameraController.Shake(30, 2);
                    Audio.PlaySound(soundCrash);
                    state = 3;
                    cd = 50;
                    shootCD = 0;
                    GetX();
                    CreateShards(3, 1, 2, 30);
                }
                break;

            //Wait for X frames
            case 3:
                // Ends the bounce early once the coin is back near the top.
                if (bigCoin.Position.Y <= -110)
                    cd = 0;

                if (cd > 0)
                {
                    // y is not scaled by time, so at a deltaTime of 1 this is 50 frames at 2 units
                    // each, lifting the coin from about 31 to about -69.
                    y = -2;
                    cd -= Main.deltaTime;
                    MoveCoin();
                }
                else
                {
                    // Clears grazed so the coin can be grazed again on its next descent.
                    bigCoin.grazed = false;
                    y = 0;
                    state = 2;
                }
                break;
        }
    }
    void MoveCoin()
    {
        // At a deltaTime of 1, X closes 0.5% of the remaining distance to x each frame.
        bigCoin.Position = new(
            Mathf.Lerp(bigCoin.Position.X, x, Main.deltaTime * .005f),
            bigCoin.Position.Y + y
            );
        // Shards spawn from this saved position.
        coinLastPos = bigCoin.GlobalPosition;
    }
    void GetX() => x = GD.RandRange(-50, 50);


    //When the bullet takes damge
    void OnHit(Node other, Node thisBullet)
    {
        if (other is SoulBullet)
        {
            bigCoin.grazed = false;
            GetX();
            // The knock-up only happens once the cooldown has expired, and every hit adds 30 more
            // to it, so rapid fire keeps stacking the cooldown.
            if (shootCD <= 0)
            {
                y = -1;
                moveCD = 20;
            }
            shootCD += 30;
            if (shardCD <= 0)
                CallDeferred(MethodName.CreateShardsSimple);
        }
    }


    //When the coin dies
    void End(Node other)
    {
        state = 999;
        Audio.PlaySound(coinBreakSound);
        CameraController.Shake(30, 2);
        CreateShards(3.5f, 8, 10, 15);
        // Stops _Process, which also stops the board timer from being pinned at 100.
        this.ProcessMode = ProcessModeEnum.Disabled;
    }

    //Just to pass 0 args
    void CreateShardsSimple() => CreateShards();
    void CreateShards(float speed = 2, int minCount = 1, int maxCount = 2, float angle = 30)
    {
        // The integer RandRange includes both ends, so the call spawns between minCount and
        // maxCount shards.
        for (int i = 0, j = GD.RandRange(minCount, maxCount); i < j; i++)
        {
            var shard = (BasicGravity)BattleDR.NewBullet(in shards, coinLastPos);
            // Aims each shard up, turned by a random angle of up to ±angle degrees, and scales it
            // by speed.
            shard.direction = Vector2.Up.Rotated(Mathf.DegToRad((float)GD.RandRange(-angle, angle))) * speed;
        }
        // Blocks the shards that OnHit spawns for 20 units of time.
        shardCD = 20;
    }
}
