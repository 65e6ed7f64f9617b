/*
 * Runs a scripted bridge chase. A cutscene coroutine moves the party, plays dialogue and a pull
 * animation, waits for the first bridge piece to break, and then starts a timed chase. During the
 * chase, `_Process` counts down a shared timer and calls Drop every 250 units; entering a piece's
 * trigger area calls Drop early. Each Drop starts a LowerScissors coroutine for the next piece and
 * keeps it in `fall`. When scissors cross a piece's Limit height, that piece is deactivated and
 * `destroyed` grows. The controlled character causes a game over if it is still west of that
 * Limit.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

public partial class SchoolDWBridgeChase : Node2D
{
   [Export] private Node2D[] bridgeParts;
   [Export] private Node2D[] movePos;
   [Export] private Node2D[] arcPos;
   [Export] private Node2D collider;
   [Export] private Node2D bulletSpawner;
   [Export] private Node2D snipperBase;
   [Export] private CpuParticles2D particles;
   /// <summary>
   /// Cached in _Ready from each piece's "Limit" child. X is the line the hero must pass, and Y is
   /// the height the scissors must cross.
   /// </summary>
   private Vector2[] bridgePos;

   bool started, end;
   /// <summary>
   /// `current` is the index of the next piece to drop. `destroyed` counts pieces whose scissors
   /// have crossed their Limit.
   /// </summary>
   int current, destroyed;
   float timer;

   [Signal] public delegate void BridgeHitEventHandler();
   [Signal] public delegate void CallEndEventEventHandler();

   /// <summary>
   /// Only coroutines started through Drop are kept here, so a game over can stop them all.
   /// </summary>
   private List<Coroutine> fall = new();

   public override void _Ready()
   {
      bridgePos = new Vector2[bridgeParts.Length];
      for (int i = 0; i < bridgeParts.Length; i++)
      {
         // The last piece gets no trigger. Child 1 of every other piece is read as an Area2D.
         if (i < bridgeParts.Length - 1)
            bridgeParts[i].GetChild<Area2D>(1).BodyEntered += BridgeTrigger;
         bridgePos[i] = ((Node2D)bridgeParts[i].GetNode("Limit")).GlobalPosition;
      }
   }

   public override void _Process(double delta)
   {
      if (started)
      {
         // Needs `destroyed` to be at least 1. StartEvent only sets `started` after piece 0's
         // scissors emit BridgeHit, which guarantees this.
         collider.Position = bridgePos[destroyed - 1];
         // This is rewritten every frame, so it stays at 5 for the whole chase.
         Player.instance.dangerZoneCD = 5;
         if (timer > 0) timer -= Main.deltaTime;
         else
         {
            // Once `current` passes the last index, no further timed drops happen. Trigger drops
            // past the end exit at once in LowerScissors.
            if (current < bridgeParts.Length)
            {
               Drop();
               timer = 250;
            }
         }
      }
   }

   void EventStart() => Main.inEvent = Coroutine.Start(StartEvent());

   /// <summary>
   /// Setting `end` lets scissors still falling finish their motion while skipping the game-over
   /// and follower checks.
   /// </summary>
   void EventEnd()
   {
      started = false;
      end = true;
      Main.SetActive(bulletSpawner, false);
      Player.instance.lockMenu = false;
      EmitSignal(SignalName.CallEndEvent);
   }

   void BridgeTrigger(Node other)
   {
      // Only the body the player currently controls counts. Followers entering the area drop
      // nothing.
      if (other == Player.instance?.controlling)
         Drop();
   }

   void Drop()
   {
      // For example, with `current` at 3, piece 3 falls and `current` becomes 4. Because trigger
      // and timer share this counter, the next timed drop takes piece 4.
      fall.Add(Coroutine.Start(LowerScissors(current, 100), this));
      current += 1;
   }

   IEnumerator StartEvent()
   {
      Party.MoveTo(Party.GetPosFromNode(movePos[0]), 0.75f, true, Entity.Direction.West, Entity.AlignDir.Vertical);
      while (!Party.IsStopped())
      {
         yield return null;
      }

      float timer = 0;
      while (timer < 30)
      {
         yield return null;
         timer += Main.deltaTime;
      }

      Player.instance.controlling.LookAt(Entity.Direction.East);
      TextSystem.GetText("SnipperBridge1");
      while (TextSystem.instance.Visible)
      {
         yield return null;
      }

      Audio.ChangeMusic((Audio.AudioBlock)null, 2);
      Coroutine.Start(LowerScissors(0, 100));

      // Both awaiters are created before the scissors or the animation can fire. The loops below
      // poll GetResult until it is non-null.
      SignalAwaiter wait = ToSignal(this, SignalName.BridgeHit);
      SignalAwaiter pull = ToSignal(Player.instance.controlling, Entity.SignalName.AnimSignal);
      Vector2[] pos = Party.GetPositions();
      Player.instance.controlling.anim.Play("SideRunDW");
      Vector2 runEnd = pos[1] + Vector2.Right * 25;
      timer = 0;
      float time = 5;
      // Runs one unit past `time`, so the run ends exactly at runEnd (ratio 1) before the pull
      // animation.
      while (timer <= time + 1)
      {
         Player.instance.controlling.GlobalPosition = pos[0].Lerp(runEnd, timer / time);
         yield return null;
         timer += Main.deltaTime;
      }

      Player.instance.controlling.anim.Play("PullKanako");
      while (pull.GetResult() == null)
      {
         yield return null;
      }

      // Follower 0 is hidden while the controlled character arcs to `arcPos[0]` over 30 units.
      Player.instance.followers[0].Visible = false;
      pos[0] = Player.instance.controlling.GlobalPosition;
      Audio.PlaySound("snd_wing_ch1.wav");
      pos[1] = arcPos[0].GlobalPosition;
      timer = 0;
      while (timer <= 30)
      {
         Player.instance.controlling.GlobalPosition = pos[0].Lerp(pos[1], timer / 30);
         yield return null;
         timer += Main.deltaTime;
      }

      // Waits for the intro scissors on piece 0 to break the bridge.
      while (wait.GetResult() == null)
      {
         yield return null;
      }

      timer = 0;
      while (timer < 30)
      {
         yield return null;
         timer += Main.deltaTime;
      }

      Player.instance.followers[0].GlobalPosition = Player.instance.controlling.GlobalPosition + Vector2.Left * 20;
      Player.instance.followers[0].Visible = true;

      Party.LookAt(Entity.Direction.East);

      Party.UpdateAnim("KO");
      timer = 0;
      while (timer < 30)
      {
         yield return null;
         timer += Main.deltaTime;
      }

      TextSystem.GetText("SnipperBridge2");
      while (TextSystem.instance.Visible)
      {
         yield return null;
      }

      // The first timed drop comes 190 units after the chase starts. `current` starts at 1 because
      // piece 0 already fell during the intro.
      bulletSpawner.ProcessMode = ProcessModeEnum.Inherit;
      this.timer = 190;
      current = 1;

      Audio.ChangeMusic(Room.current.music[1], volume: 1, pitch: 1.1f);

      started = true;

      Player.instance.lockMenu = true;
      Player.instance.ResetFollowStep();

      GetParent<SchoolDWEvents>().objects[4].ProcessMode = ProcessModeEnum.Disabled;
   }

   /// <summary>
   /// Scissors coroutine for bridge piece `piece`: drops a copy of snipperBase from 300 above the piece
   /// to 300 below over `time` frames. When it crosses the piece's Limit height, the piece is
   /// destroyed once, and the hero ends the game if still west of Limit.
   /// </summary>
   IEnumerator LowerScissors(int piece, float time = 100)
   {
      if (piece >= bridgeParts.Length)
         yield break;

      Node2D snipper = (Node2D)snipperBase.Duplicate();
      AddChild(snipper);
      snipper.GlobalPosition = bridgeParts[piece].GlobalPosition + new Vector2(40, -300);
      Vector2 start = snipper.GlobalPosition;
      Vector2 endPos = start + new Vector2(0, 600);
      Audio.PlaySound("snd_rudebuster_swing.wav");

      bool touch = false;

      for (float i = 0; i <= time; i += Main.deltaTime)
      {
         // Once the chase stops without ending, as after a game over, scissors for later pieces
         // abort. Piece 0 is exempt because it falls during the intro, while `started` is false.
         if (piece > 0 && !started && !end)
            yield break;

         snipper.GlobalPosition = start.Lerp(endPos, i / time);
         // `touch` makes the crossing logic run once per scissors, even as they keep moving down.
         if (!touch && snipper.GlobalPosition.Y > bridgePos[piece].Y)
         {
            touch = true;

            // Game over needs three things: the event not ended, Main.inEvent null, and the hero's
            // X left of the Limit X. After a 30-unit pause it stops every coroutine in `fall`.
            if (!end && Main.inEvent == null && Player.instance.controlling.GlobalPosition.X < bridgePos[piece].X)
            {
               started = false;
               Audio.ChangeMusic((AudioStream)null, volume: 1, pitch: 1);
               Room.current.ProcessMode = ProcessModeEnum.Disabled;
               Audio.PlaySound("snd_hurt1.wav");
               for (float j = 0; j < 30; j += Main.deltaTime)
               {
                  yield return null;
               }

               Main.inEvent = Coroutine.Start(GameOver.DoGameOver());
               for (int k = 0; k < fall.Count; k++)
               {
                  Coroutine.Stop(fall[k]);
               }
               yield break;
            }

            if (!end)
            {
               // Followers still behind the broken piece are moved onto its Limit X.
               for (int k = 0; k < Player.instance.followers.Count; k++)
               {
                  if (Player.instance.followers[k].GlobalPosition.X < bridgePos[piece].X)
                  {
                     Player.instance.followers[k].GlobalPosition = new Vector2(bridgePos[piece].X, Player.instance.followers[k].GlobalPosition.Y);
                     Player.instance.ResetFollowStep();
                  }
               }
            }

            destroyed += 1;
            EmitSignal(SignalName.BridgeHit);
            CameraController.Shake(10);
            Audio.PlaySound("snd_explosion.wav", volume: 0.5f, 1.1f);

            Main.SetActive(bridgeParts[piece], false);

            // The burst is a copy of `particles`, placed at child 1 of the broken piece.
            var burst = (CpuParticles2D)particles.Duplicate();
            AddChild(burst);
            burst.GlobalPosition = bridgeParts[piece].GetChild<Node2D>(1).GlobalPosition;
            burst.Emitting = true;
         }
         yield return null;
      }
      snipper.QueueFree();
   }
   IEnumerator EndEvent()
   {
      yield break;
   }
}
