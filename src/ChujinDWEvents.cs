/*
 * Runs a scripted scene as one coroutine: the party and a second entity walk into place, the
 * camera pans, dialogue plays, and then a batting minigame runs one step per frame until the
 * player quits, misses a ball or wins. All minigame state lives in local variables. The ball's
 * visibility marks whether a new pitch is due, a signal awaiter marks when the pitch may launch,
 * and two flags pick whether the ball flies toward the player or back out. The helper coroutines
 * below are yielded from the loop, except BatterAnim, which is started alongside it. The exported
 * arrays are read by fixed index, so their order must match what each index is used for here.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class ChujinDWEvents : Node2D
{
	[Export] public Entity[] entities;
	[Export] public Node2D[] nodes;
	[Export] public Node[] objects;
	/// <summary>
	/// Flight time of the alt tram's bomb, which is also the height the thrower drops from.
	/// </summary>
	[Export] public float tramTime = 60;
	private List<int> elevatorPos = new List<int> {  };
	private readonly int[] elevatorGame = { 2,1,3,2,0 };

    public static readonly StringName tram = "Tram";
    public static readonly StringName tramIn = "TramAmt";

	public IEnumerator<object> Overview()
	{
		Entity ellen = entities[0];
		// Every exit from the minigame loop is a break that falls through to the end of the
		// method, so this entity is always set back to Inherit there.
		ellen.ProcessMode = Node.ProcessModeEnum.Disabled;
		AnimationPlayer anim = (AnimationPlayer)objects[0];

        Vector2[] pos = Party.GetPosFromNode(nodes[3]);
		Party.MoveTo(pos, 1, false, Entity.Direction.West);
        entities[2].DoAutoMove(in pos[3], 1, Entity.Animations.Walk, Entity.Animations.Idle);
		entities[2].moving.doFacing = false;

        // The wait below needs all three to finish: the party stopped, entity 2's auto-move
        // cleared, and the pan done.
        Coroutine cameraMove = Coroutine.Start(CameraController.Pan(nodes[4].GlobalPosition, 0.75f, true, 400));

        while (Party.IsStopped() == false || entities[2].moving != null || cameraMove.done == false) yield return null;

        
        Audio.PlaySound("snd_weaponpull.wav");

        Follower player = Player.instance.followers[0];

        Party.LookAt(Entity.Direction.North);

        player.anim.Play("Bat0");

        yield return Coroutine.Wait(30);
        TextSystem.caller = entities[2];
        // Without the flag, reaching ten hits ends the game. With it, the game ends only by
        // quitting or missing.
        bool noCard = !SaveFile.HasFlag(SaveFile.Flags.BatterGotCard);
        yield return TextSystem.Routine(noCard ? "BatterExplain1" : "BatterExplain2");

        yield return null;
        
        // BAT MINIGAME STUFF

        Room.current.DoMusic(1);

        Node2D baseBall = nodes[5];
        AudioStream batHitSound = GD.Load<AudioStream>("res://Audio/Sounds/snd_heavyswing.wav");
        AudioStream ballHitSound = GD.Load<AudioStream>("res://Audio/Sounds/bathitball.mp3");
        AudioStream errorSound = GD.Load<AudioStream>("res://Audio/Sounds/snd_error.wav");

        StringName batAnimHit = "Bat1";
        StringName baseBallAnim = "Spit";
        StringName batAnimReady = "Bat0";
        
        float batCoolDown = 0;
        float baseBallCoolDown = 0;
        float batBallScale = 1;
        int score = 0;
        bool ballReturning = false;
        bool ballHitByBat = false;

        Vector2[] ballPos = Party.GetPosFromNode(nodes[6]);
        Vector2 ballReturnPos = Vector2.Zero;

        SignalAwaiter batSignal = null;

        Control batGame = (Control)objects[2];
        RichTextLabel batText = (RichTextLabel)objects[3];
        batGame.Visible = true;
        batText.Text = "0";


        while (true)
		{
            // Quitting leaves the score unsaved; only a miss writes it.
            if (Input.IsActionJustPressed(Main.keys[5]))
            {

                baseBall.Visible = false;
                Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);

                Audio.ChangeMusic((AudioStream)null, 0.5f, 1.0f, 1.0f);

                batGame.Visible = false;   

                yield return BatterEnd();
                TextSystem.caller = entities[2];
                yield return TextSystem.Routine("BatterReject");

                break;
            }

            if (baseBall.Visible == false)
            {

                // The awaiter is made before the pitch animation plays, so an EventNotifier
                // emitted during that animation is not missed.
                batSignal = ToSignal(this, SignalName.EventNotifier);

                // Speed grows with score up to 40 hits. At score 0 it is 0.8 to 1.4; at score 10
                // it gains 1.5, giving 2.3 to 2.9; from score 40 on the bonus stays at 6.
                batBallScale = (float)GD.RandRange(0.8f, 1.4f) + Mathf.Min(score, 40) * 0.15f;
                // Playing the reset animation first makes the pitch animation start over even when
                // it was the last one played.
                anim.Play(Entity.resetAnim);
                anim.Play(baseBallAnim);

                baseBall.Visible = true;
                baseBall.GlobalPosition = Vector2.Right * 500;
                ballReturning = false;
                baseBallCoolDown = 0;
            }

            else if (ballReturning)
            {
                baseBallCoolDown += Main.deltaTime;

                if (ballHitByBat)
                {
                    // The return takes 30 units of deltaTime. For example, at a cooldown of 15 the
                    // ball is halfway from the hit point to ballPos[2].
                    baseBall.GlobalPosition = ballReturnPos.Lerp(ballPos[2], baseBallCoolDown / 30);
                    baseBall.GlobalRotationDegrees += Main.deltaTime * -20;

                    if (baseBallCoolDown >= 30)
                    {
                        baseBall.Visible = false;
                        ballHitByBat = false;
                        baseBallCoolDown = 0;
                    }
                }

                else
                {
                    // A ball that gets past ballPos[1] without being hit ends the game and stores
                    // the score in save slot 8.
                    if (baseBall.GlobalPosition.X < ballPos[1].X)
                    {
                        Audio.PlaySound(errorSound);
                        Room.current.DoMusic(-1);
                        baseBall.Visible = false;
                        yield return Coroutine.Wait(30);
                        batGame.Visible = false;
                        yield return BatterEnd();
                        SaveFile.current.values[8] = score;
                        TextSystem.caller = entities[2];
                        yield return TextSystem.Routine("BatterLost");
                        break;
                    }

                    // Moves left each frame at a rate scaled by batBallScale.
                    baseBall.GlobalPosition += Vector2.Left * Main.deltaTime * batBallScale;
                    baseBall.GlobalRotationDegrees += Main.deltaTime * 10 * batBallScale;
                }
                
            }

            else if (batSignal.IsCompleted)
            {
                // This runs only while the ball is visible and not yet in flight. It launches the
                // pitch from ballPos[0] and makes the bat ready at once.
                ballReturning = true;
                baseBall.GlobalPosition = ballPos[0];
                baseBallCoolDown = 0;
                batCoolDown = 0;
            }

            // After a swing, presses are ignored for 50 units of deltaTime. Once that time is up,
            // the ready pose is replayed every frame.
            if (batCoolDown > 0)
            {
                batCoolDown -= Main.deltaTime;
            }
                
            else
            {
                player.anim.Play(batAnimReady);

                if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                {
                    player.anim.Play(batAnimHit);
                    Audio.PlaySound(batHitSound);
                    batCoolDown = 50;
                    // The hit window is strictly between the player's X and 30 to its right. With
                    // the player at 100, a ball at 115 is hit; balls at 100 or 130 are not.
                    if (baseBall.GlobalPosition.X > player.GlobalPosition.X
                        && baseBall.GlobalPosition.X < player.GlobalPosition.X + 30)
                    {
                        Audio.PlaySound(ballHitSound);
                        baseBallCoolDown = 0;
                        score += 1;
                        ballReturnPos = baseBall.GlobalPosition;
                        ballHitByBat = true;
                        batText.Text = score.ToString();

                        // Started rather than yielded, so the loop keeps running while the batter
                        // hops.
                        Coroutine.Start(BatterAnim());
                        
                        if (noCard && score >= 10)
                        {
                            Audio.ChangeMusic((AudioStream)null, 0.5f, 1.0f, 1.0f);
                            Audio.PlaySound("snd_won.wav");
                            // Before the closing scene, the winning ball is moved to ballPos[2]
                            // over 60.
                            yield return Common.Move(baseBall, ballPos[2], 60);
                            batGame.Visible = false;
                            yield return BatterWon();
                            break;
                        }
                    }
                }
            }

            yield return null;
        }

        ellen.ProcessMode = Node.ProcessModeEnum.Inherit;

    }

	/// <summary>
	/// The batter hops for each ball hit back.
	/// </summary>
	System.Collections.IEnumerator BatterAnim()
	{
		yield return CommonEvents.EntityJump(entities[2], entities[2].GlobalPosition, 20, null, "Idle", 12, false);
	}

	/// <summary>
	/// Ends the minigame: the party drops the bat pose and faces the batter, and the camera goes
	/// back to the player.
	/// </summary>
	System.Collections.IEnumerator BatterEnd()
	{
		// Shared by every exit path. It restores the party's normal animation, turns them toward
		// entity 2 and pans the camera back to the player.
		Party.UpdateAnim(true);
		Party.LookAt(entities[2].GlobalPosition);
		yield return CameraController.PanToObj(Player.entity, 0.75f);
	}

	System.Collections.IEnumerator BatterWon()
	{
		yield return BatterEnd();
		TextSystem.caller = entities[2];
		yield return TextSystem.Routine("BatterWon");
		// The flag is set only after the win dialogue. Later runs then use BatterExplain2 and have
		// no win exit.
		SaveFile.AddFlag(SaveFile.Flags.BatterGotCard);
		Room.current.DoMusic(-1);
	}

}
