/*
 * Runs a lane-based minigame in which a thrower lobs balls along curved arcs. The player shoots
 * balls that cross a horizontal line, while a second party member dodges balls and a recurring
 * pencil. BBallTalk picks dialogue from save flags and may call StartGame, which arms the state
 * machine in _Process: states 1–5 count down through IndicatorCD, and state 6 runs play until the
 * music stops. End then records the score, fades leftover balls, and either opens the bridge or
 * advances the loss flags. Balls instances share the parent's list, and the cd field times both
 * the countdown steps and the gap between tosses.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using static Godot.Control;

public partial class BearFortDuoMinigame : EventCaller
{
    /// <summary>
    /// Shows the countdown digits, then "GO", then the score padded to two digits.
    /// </summary>
    [Export] private RichTextLabel indicator;
    [Export] private RichTextLabel help;
    [Export] private Sprite2D ball;
    [Export] private Sprite2D shootLine;
    [Export] private Entity baller;
    /// <summary>
    /// Lane anchor points indexed by lanes[1] here and lanes[0] in cPoints; each needs at least
    /// three entries because lanes range from 0 to 2.
    /// </summary>
    [Export] private Node2D[] kPoints;
    [Export] private Node2D[] cPoints;
    /// <summary>
    /// Index 0 follows kanako and index 1 follows the player; _Process repositions both every frame
    /// with colOffset.
    /// </summary>
    [Export] private Area2D[] collider;
    [Export] private Node2D ballerMove;
    [Export] private Node2D camPos;
    [Export] private Node2D pencil;
    [Export] private Node2D bridge;
    /// <summary>
    /// Moved out to X = height after a win.
    /// </summary>
    [Export] private Node2D penceller;
    /// <summary>
    /// Hidden by a Cancel press during BridgeOpen once 40 units have passed.
    /// </summary>
    [Export] private Node2D bridgeBlocker;
    public Entity player;
    public Entity kanako;

    private int lives;
    private int score;
    /// <summary>
    /// Shared timer: it spaces the countdown steps at 60 units each, then the gap between tosses
    /// during play.
    /// </summary>
    private float cd;
    /// <summary>
    /// Set to 30 on each hit; further hits are ignored until it counts back down to 0.
    /// </summary>
    private float iframes;
    private float pencilCD;

    Coroutine shoot;
    Coroutine tossing;

    /// <summary>
    /// -1 inactive, 0 setup, 1 intro pause, 2–5 countdown, 6 play.
    /// </summary>
    private int state = -1;
    /// <summary>
    /// [0] is the player's lane and [1] is kanako's; StartGame puts both in the middle lane, 1.
    /// </summary>
    int[] lanes = new int[2];
    List<Balls> balls = new List<Balls>();
    /// <summary>
    /// Thrower position at StartGame, restored when End finishes.
    /// </summary>
    Vector2 ballerpos;
    readonly Vector2 colOffset = new Vector2(0, -20);

    /// <summary>
    /// Used as an X coordinate, for the pencil spawn and for penceller after a win.
    /// </summary>
    public const float height = -300;

    /// <summary>
    /// Meta key placed on each ball's Area2D so KanakoHit can tell ball contacts apart.
    /// </summary>
    public readonly StringName ballTag = "BBall";
    public partial class Balls
    {
        public Sprite2D obj;
        public BearFortDuoMinigame parent;
        public Vector2 target;
        public Vector2 mid;
        public Vector2 start;
        /// <summary>
        /// Flight duration in Main.deltaTime units, drawn from 180–300.
        /// </summary>
        public float time;
        Area2D area;

        private bool delete;
        private float elapsed;
        /// <summary>
        /// TossBall assigns parent before calling this, and it must, because everything here reads
        /// from parent. The sprite is placed in parent's local space from baller.Position, and
        /// start is then read back as a global position.
        /// </summary>
        public void Start()
        {
            obj = new Sprite2D { Texture = parent.ball.Texture, Position = parent.baller.Position + new Vector2(20, -50)};
            parent.AddChild(obj);
            time = Main.RandomRange(180, 300);
            start = obj.GlobalPosition;
            // Most tosses land at a random X between -170 and -72; the smaller share aims at
            // kanako's current X.
            if (Main.RandomRange(0, 10) < 2)
            {
                target = new Vector2(parent.kanako.GlobalPosition.X, 30);
            }
            else
            {
                target = new Vector2(Main.RandomRange(-170, -72), 30);
            }
            // Control point straight above the landing X, which pulls the curve high before it
            // drops to Y 30.
            mid = new Vector2(target.X, -550);
            // Layer and mask 4 restrict contacts to areas on that layer; the meta points back to
            // the sprite, the area's parent.
            obj.AddChild(area = new Area2D { CollisionLayer = 4, CollisionMask = 4 });
            area.AddChild(new CollisionShape2D {Shape = new CircleShape2D() });
            area.SetMeta(parent.ballTag, obj);
        }

        /// <summary>
        /// Flies the ball along its arc; a ball that lands unshot is deleted. A deleted ball fades
        /// over 10 units, Delete having reset elapsed, and then leaves the list.
        /// </summary>
        public void Update()
        {
            elapsed += Main.deltaTime;
            if (delete)
            {
                obj.Modulate = Main.colorWhite.Lerp(Main.colorClear, elapsed / 10);
                if (elapsed >= 10)
                {
                    obj.QueueFree();
                    parent.balls.Remove(this);
                }
                return;
            }
            // elapsed / time runs from 0 to 1; with time 240, the ball is at parameter 0.5 after
            // 120 units.
            obj.GlobalPosition = Common.Beizier(start, mid, target, elapsed / time);
            if (elapsed >= time)
            {
                Delete();
            }
        }

        /// <summary>
        /// Resetting elapsed makes the fade in Update start at full opacity. The flags are set
        /// deferred because this can run inside a physics signal from KanakoHit, where monitoring
        /// cannot be changed directly.
        /// </summary>
        public void Delete()
        {
            delete = true;
            elapsed = 0;
            area.SetDeferred("monitorable", false);
            area.SetDeferred("monitoring", false);
        }
    }


    #region Start

    /// <summary>
    /// Storing the coroutine in Main.inEvent marks the event as running.
    /// </summary>
    public void StartEvent()
    {
        Main.inEvent = Coroutine.Start(BBallTalk());
    }

    public IEnumerator BBallTalk()
    {
        if (SaveFile.HasFlag(SaveFile.Flags.BBallPity2) && !SaveFile.HasFlag(SaveFile.Flags.BBallPitied))
        {
            // For example, with FightMore set, kanakoAngry at 6 and angerMoments at 1 give angry;
            // at 6 with 0 anger moments it does not.
            bool angry = SaveFile.HasFlag(SaveFile.Flags.FightMore) && (SaveFile.current.values[SaveFile.kanakoAngry] >= 7 || (SaveFile.current.values[SaveFile.kanakoAngry] >= 6 && SaveFile.current.values[SaveFile.angerMoments] >= 1));
            if (angry)
            {
                // The party collider is off while the player is auto-walked to 30 units right of
                // the thrower, then restored at the end of this branch.
                Party.ChangeCollider(false);
                baller.LookAt(Entity.Direction.West);
                Player.entity.DoAutoAlign(baller.GlobalPosition + (Vector2.Right * 30), 0.5f, Entity.Animations.Walk, Entity.Animations.Idle);

                // Waits until the auto-align walk finishes before any dialogue.
                while (Player.entity.moving != null)
                {
                    yield return null;
                }
                Player.entity.LookAt(Entity.Direction.East);
                yield return TextSystem.Routine("BBallPityAngry1");
                Audio.ChangeMusic(null);
                Player.entity.anim.Play("SideIdleWeird");
                yield return TextSystem.Routine("BBallPityAngry2");
                CameraController.Shake(30, 2);
                Audio.PlaySound("snd_damage.wav");
                Player.entity.anim.Play("Angry1");
                baller.anim.Play("Surprise");
                yield return TextSystem.Routine("BBallPityAngry3");
                Player.entity.anim.Play("SideIdleWeird");
                SaveFile.AddFlag(SaveFile.Flags.BBallAngry);
                SaveFile.current.values[SaveFile.kanakoAngry]++;
                SaveFile.current.values[SaveFile.angerMoments]++;
                baller.LookAt(Entity.Direction.East);
                Party.ChangeCollider(true);
            }
            else
            {
                yield return TextSystem.Routine("BBallPity");
            }
            SaveFile.AddFlag(SaveFile.Flags.BBallPitied);
            // Freeing this event pointer keeps the pity scene from triggering again.
            Room.current.eventPointers[0].QueueFree();
            SaveFile.AddFlag(SaveFile.Flags.BearFortLeftMinigame);
            yield return BridgeOpen();
            // Only the angry path ends here; the calm path falls through into the dialogue checks
            // below.
            if (angry) { yield break; }
        }
        if (!SaveFile.HasFlag(SaveFile.Flags.BBallTalk1))
        {
            // On the first talk, prompt answer 0 declines, unless WeirdStart is set, in which case
            // the game starts regardless.
            TextSystem.GetText("BearFortBBall1");
            while (TextSystem.instance.Visible)
            {
                yield return null;
            }
            if (!SaveFile.HasFlag(SaveFile.Flags.WeirdStart) && TextSystem.lastPrompt == 0)
            {
                yield break;
            }
        }
        else if (!SaveFile.HasFlag(SaveFile.Flags.BBallTalk2))
        {
            // Answer 0 declines on the second talk.
            TextSystem.GetText("BBallTalk1.5");
            while (TextSystem.instance.Visible)
            {
                yield return null;
            }
            if (TextSystem.lastPrompt == 0)
            {
                yield break;
            }
        }
        else if (!SaveFile.HasFlag(SaveFile.Flags.BearFortLeftMinigame))
        {
            // On repeat visits, answer 1 is the decline.
            TextSystem.GetText("BBallRepeat");
            while (TextSystem.instance.Visible)
            {
                yield return null;
            }
            if (TextSystem.lastPrompt == 1)
            {
                yield break;
            }
        }
        else
        {
            // After the minigame is cleared, only a closing line plays and the game never starts.
            TextSystem.GetText("BBallAfter");
            while (TextSystem.instance.Visible)
            {
                yield return null;
            }
            yield break;
        }

        this.StartGame();
    }

    /// <summary>
    /// Resets score, lives and lanes and caches the two party entities. Setting state to 0 hands
    /// control to _Process.
    /// </summary>
    private void StartGame()
    {
        SaveFile.AddFlag(SaveFile.Flags.BBallPlayedOnce);
        SaveFile.AddFlag(SaveFile.Flags.BBallTalk2);
        state = 0;
        lanes[0] = 1;
        score = 0;
        lives = 3;
        pencilCD = 150;
        help.Text = TextSystem.SetButtonString("[center][color=gray]" + Texts.FindDiag("BBallInstructions")[0].text);
        lanes[1] = 1;
        ballerpos = baller.GlobalPosition;
        player = Player.instance.baseEntity;
        kanako = Player.instance.followers[0];
        kanako.anim.Play((SaveFile.HasFlag(SaveFile.Flags.WeirdStart)) ? "Stand" : "Surprise");
        kanako.sprite.FlipH = true;
        player.sprite.FlipH = true;
        baller.sprite.FlipH = true;
        baller.anim.Play("Idle");
        player.anim.Play("BattleIdle");
        // Clearing follow lets _Process drive the camera toward camPos.
        CameraController.instance.follow = null;

        Audio.PlaySound("snd_weaponpull.wav");
    }

    #endregion

    /// <summary>
    /// All timers tick by Main.deltaTime rather than the delta argument.
    /// </summary>
    public override void _Process(double delta)
    {
        if (cd > 0)
        {
            cd -= Main.deltaTime;
        }
        if (iframes > 0)
        {
            iframes -= Main.deltaTime;
        }
        switch (state)
        {
            // One-frame setup: silence the music and wait 60 units.
            case 0:
                {
                    Audio.ChangeMusic(null);
                    cd = 60;
                    state = 1;
                    break;
                }
            // After the pause, shows help, starts the room music and moves to the first countdown
            // step.
            case 1:
                {
                    if (cd <= 0)
                    {
                        help.Visible = true;
                        Room.current.DoMusic(1);
                        IndicatorCD();
                    }
                    break;
                }
            case 2: case 3: case 4: case 5:
                {
                    if (cd <= 0)
                    {
                        IndicatorCD();
                    }
                    break;
                }
            // The round lasts as long as the music track; score 10 or more counts as a win.
            case 6: //minigame running
                {
                    if (!Audio.music.Playing)
                    {
                        Main.inEvent = Coroutine.Start(End(score >= 10));
                        return;
                    }

                    // While counting down, a visible pencil slides right at 2 units per deltaTime
                    // unit.
                    if (pencilCD > 0)
                    {
                        pencilCD -= Main.deltaTime;                    
                        if (pencil.Visible)
                        {
                            pencil.GlobalPosition += Vector2.Right * Main.deltaTime * 2;
                        }
                    }
                    else
                    {
                        Audio.PlaySound("snd_arrow.wav");
                        Main.SetActive(pencil, true);
                        // Respawns the pencil at the shooting row, then schedules the next one
                        // 180–250 units later.
                        pencil.GlobalPosition = new Vector2(height, player.GlobalPosition.Y - 16);
                        pencilCD = Main.RandomRange(180, 250);
                    }

                    // Runs once, on the first play frame, swapping help for the shooting line.
                    if (help.Visible)
                    {
                        help.Visible = false;
                        shootLine.Visible = true;
                    }
                    // The player can neither shoot nor change lanes while a shot is in progress.
                    if (shoot == null || shoot.done)
                    {
                        if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                        {
                            shoot = Coroutine.Start(Shoot());
                        }
                        if (Input.IsActionJustPressed(Main.keys[0]))
                        {
                            if (lanes[0] > 0)
                            {
                                lanes[0]--;
                            }
                        }
                        else if (Input.IsActionJustPressed(Main.keys[1]) && lanes[0] < 2)
                        {
                            lanes[0]++;
                        }
                    }
                    // Kanako's lane moves independently of shooting.
                    if (Input.IsActionJustPressed(Main.keys[2]))
                    {
                        if (lanes[1] > 0)
                        {
                            lanes[1]--;
                        }
                    }
                    else if (Input.IsActionJustPressed(Main.keys[3]) && lanes[1] < 2)
                    {
                        lanes[1]++;
                    }

                    //ball tossing
                    if (cd <= 0)
                    {
                        // TossBall resets cd as soon as it starts, so tosses come 80–120 units
                        // apart and never overlap.
                        if (tossing == null || tossing.done)
                        {
                            tossing = Coroutine.Start(TossBall());
                        }
                    }

                    //balls updating
                    for (int i = balls.Count - 1; i >= 0; i--)
                    {
                        // Iterating backwards is needed because a finished ball removes itself
                        // from the list during Update.
                        balls[i].Update();
                    }
                    break;
                }
        }
        // Keeps overworld input off and eases everything toward its targets while any state is
        // active.
        if (state > -1)
        {
            Player.instance.canInput = false;
            // Lerp weight 0.2 × deltaTime; at deltaTime 1, each object closes 20% of the remaining
            // gap per frame.
            CameraController.instance.GlobalPosition = CameraController.instance.GlobalPosition.Lerp(camPos.GlobalPosition, 0.2f * Main.deltaTime);
            kanako.GlobalPosition = kanako.GlobalPosition.Lerp(kPoints[lanes[1]].GlobalPosition, 0.2f * Main.deltaTime);
            player.GlobalPosition = player.GlobalPosition.Lerp(cPoints[lanes[0]].GlobalPosition, 0.2f * Main.deltaTime);
            baller.GlobalPosition = baller.GlobalPosition.Lerp(ballerMove.GlobalPosition, 0.2f * Main.deltaTime);
            collider[0].GlobalPosition = kanako.GlobalPosition + colOffset;
            collider[1].GlobalPosition = player.GlobalPosition + colOffset;
            // Only Y follows the player, so the shooting line stays on the player's lane row.
            shootLine.GlobalPosition = new Vector2(shootLine.GlobalPosition.X, player.GlobalPosition.Y - 16);
        }
    }

    /// <summary>
    /// A 7-unit wind-up, one hit check, then a 25-unit recovery; _Process blocks new shots until
    /// this finishes.
    /// </summary>
    IEnumerator Shoot()
    {
        bool hit = false;
        player.anim.Play("AttackReady");
        for (float i = 0; i < 7; i += Main.deltaTime)
        {
            yield return null;
        }
        for (int i = 0; i < balls.Count; i++)
        {
            // A ball counts as hit when it is right of X -170 and within 17 units of the line
            // vertically; only the first match in list order is taken.
            if (balls[i].obj.GlobalPosition.X > -170 && Mathf.Abs(balls[i].obj.GlobalPosition.Y - shootLine.GlobalPosition.Y) < 17)
            {
                Audio.PlaySound("snd_bomb.wav");
                balls[i].Delete();
                score++;
                indicator.Text = score.ToString().PadLeft(2, '0');
                hit = true;
                break;
            }
        }
        if (!hit)
        {
            Audio.PlaySound("snd_curtgunshot.ogg");
            BattleDR.ShowFloatingText("MISS", player.GlobalPosition);
        }
        for (float i = 0; i < 25; i += Main.deltaTime)
        {
            yield return null;
        }
        player.anim.Play("BattleIdle");
    }

    /// <summary>
    /// Stops play and fades out remaining balls. It then runs the win or loss dialogue and returns
    /// the camera and thrower.
    /// </summary>
    IEnumerator End(bool won = false)
    {
        SaveFile.current.values[18] = score;
        Main.SetActive(pencil, false);
        shootLine.Visible = false;
        // Stopping these first keeps a late toss or shot from adding balls or score after the
        // round ends.
        if (tossing != null && !tossing.done)
        {
            Coroutine.Stop(tossing);
        }
        if (shoot != null && !shoot.done)
        {
            Coroutine.Stop(shoot);
        }
        Audio.ChangeMusic(null);
        // With state at -1, _Process stops updating the game, including the balls.
        state = -1;
        for (int i = balls.Count - 1; i >= 0; i--)
        {
            balls[i].Delete();
        }
        if (won)
        {
            Audio.PlaySound("snd_won.wav");
        }
        else
        {
            Audio.PlaySound("snd_error.wav");
        }
        baller.anim.Play("Idle");
        // Because _Process no longer updates them, the fades are driven here until every ball has
        // removed itself.
        while (balls.Count > 0)
        {
            for (int i = balls.Count - 1; i >= 0; i--)
            {
                balls[i].Update();
            }
            yield return null;
        }
        player.LookAt(baller.GlobalPosition, false); player.UpdateAnim(true);
        kanako.LookAt(baller.GlobalPosition, false); kanako.UpdateAnim(true);

        if (won)
        {
            TextSystem.GetText("BBallWon");
            SaveFile.AddFlag(SaveFile.Flags.BearFortLeftMinigame);
            while (TextSystem.instance.Visible)
            {
                yield return null;
            }
            Coroutine open = Coroutine.Start(BridgeOpen());
            while (!open.done)
            {
                yield return null;
            }
        }
        else
        {
            // Losses step through the pity flags: the first sets Pity1, the second sets Pity2, and
            // later losses show no text. Pity2 then enables the pity branch in BBallTalk.
            SaveFile.AddFlag(SaveFile.Flags.BBallKanakoTalk1);
            if (!SaveFile.HasFlag(SaveFile.Flags.BBallPity1))
            {
                TextSystem.GetText("BBallLost");
                SaveFile.AddFlag(SaveFile.Flags.BBallPity1);
            }
            else if (!SaveFile.HasFlag(SaveFile.Flags.BBallPity2))
            {
                TextSystem.GetText("BBallLost2");
                SaveFile.AddFlag(SaveFile.Flags.BBallPity2);
            }

            while (TextSystem.instance.Visible)
            {
                yield return null;
            }
        }
        // The thrower eases back toward its saved position only while the pan runs, then is
        // snapped there.
        Coroutine pan = Coroutine.Start(CameraController.PanToObj(kanako));
        while (!pan.done)
        {
            baller.GlobalPosition = baller.GlobalPosition.Lerp(ballerpos, 0.1f * Main.deltaTime);
            yield return null;
        }
        if (won)
        {
            penceller.GlobalPosition = new Vector2(height, -100);
        }

        indicator.Text = "";
        Room.current.DoMusic(-1);
        baller.Position = ballerpos;
    }

    /// <summary>
    /// Waits for the bridge to become visible, then raises it while the room's tile colliders
    /// change. A Cancel press after 40 units hides the blocker.
    /// </summary>
    IEnumerator BridgeOpen()
    {
        float elapsed = 0;
        while (!bridge.Visible)
        {
            if (elapsed > 40 && bridgeBlocker.Visible && Input.IsActionJustPressed("Cancel"))
            {
                bridgeBlocker.Visible = false;
            }
            elapsed += Main.deltaTime;
            yield return null;
        }
        Coroutine colliderChange = Coroutine.Start(Room.current.DoTileCollider(5));
        Audio.PlaySound("snd_together.wav");

        // elapsed is not reset after this wait, so the Cancel check below becomes active about 10
        // units into the next loop.
        for (elapsed = 0; elapsed < 30; elapsed += Main.deltaTime) { yield return null; }

        // Latches once the bridge's X is within 0.5 of 216; after that, the lerp runs only if it
        // drifts back out.
        bool upTop = false;
        while (!colliderChange.done)
        {
            elapsed += Main.deltaTime;
            if (Mathf.Abs(bridge.Position.X - 216) > 0.5f || !upTop) { bridge.Position = bridge.Position.Lerp(new Vector2(216, -16), 0.1f * Main.deltaTime); }
            if (Mathf.Abs(bridge.Position.X - 216) <= 0.5f) { upTop = true; }
            if (elapsed > 40 && bridgeBlocker.Visible && Input.IsActionJustPressed("Cancel"))
            {
                // Turns off the collision shapes FindChildren returns from the third event
                // pointer, along with the blocker.
                foreach (CollisionShape2D shape in Room.current.eventPointers[2].FindChildren("", recursive: false))
                {
                    shape.Disabled = true;
                }
                bridgeBlocker.Visible = false;
            }
            yield return null;
        }
        // Snaps the bridge to its exact target, since the lerp only approaches it.
        bridge.Position = new Vector2(216, -16);
    }

    /// <summary>
    /// Contact handler for ball areas, identified by ballTag, and for any child of pencil. Within
    /// the 30-unit invulnerability window, repeat contacts are ignored.
    /// </summary>
    public void KanakoHit(Node other)
    {
        if (other.HasMeta(ballTag) || other.GetParent() == pencil)
        {
            if (iframes <= 0)
            {
                iframes = 30;
                Audio.PlaySound("snd_hurt1.wav");
                CameraController.Shake(10, 1);
                // The floating text goes to kanako when the contact was a ball, and to the player
                // when it was the pencil.
                bool hitKanako = false;
                for (int i = 0; i < balls.Count; i++)
                {
                    if (other.GetParent() == balls[i].obj)
                    {
                        balls[i].Delete();
                        hitKanako = true;
                        break;
                    }
                }
                if (hitKanako)
                {
                    BattleDR.ShowFloatingText("-1", kanako.GlobalPosition);
                    kanako.Shake(10, 1);
                }
                else
                {
                    BattleDR.ShowFloatingText("-1", player.GlobalPosition);
                    player.Shake(10, 1);
                }
                lives--;
                // Score never drops below 0; at 0, a hit costs only a life.
                if (score > 0)
                {
                    score--;
                    indicator.Text = score.ToString().PadLeft(2, '0');
                }
            }
        }
    }

    public IEnumerator TossBall()
    {
        // Setting cd first stops _Process from counting this toss as finished before the ball
        // exists.
        cd = Main.RandomRange(80, 120);
        baller.anim.Play("TossReady");
        // The wind-up shake lasts a random 20–40 units, and the ball is released only when it
        // ends.
        baller.Shake(Main.RandomRange(20, 40));
        while (baller.shake > 0)
        {
            yield return null;
        }
        baller.anim.Play("TossDo");
        balls.Add(new Balls { parent = this });
        balls[balls.Count - 1].Start();
        for (float i = 0; i < 30; i += Main.deltaTime)
        {
            yield return null;
        }
        baller.anim.Play("Idle");
    }

    /// <summary>
    /// Maps countdown states 2, 3 and 4 to the digits shown, which count down from 3.
    /// </summary>
    static readonly Dictionary<int, int> countdownDigits = new Dictionary<int, int>
    {
        { 2, 3 }, { 3, 2 }, { 4, 1 }
    };

    /// <summary>
    /// Advances the countdown one state per call. For example, state 1 becomes 2 and shows "03",
    /// and state 4 shows "GO". State 6 shows "00" and leaves cd expired, so the first toss starts
    /// at once.
    /// </summary>
    private void IndicatorCD()
    {
        player.doTrail = false;
        kanako.doTrail = false;
        state++;
        if (state == 5)
        {
            cd = 60;
            indicator.Text = "GO";
            return;
        }
        else if (state == 6)
        {
            indicator.Text = "00";
            return;
        }
        cd = 60;
        indicator.Text = "0" + countdownDigits[state].ToString();
    }
}
