/*
 * Drives one or two Dark Worms through a bite attack. _Ready picks the board's caller as the first
 * worm and the first other unstunned Dark Worm, if any, as the second. Each frame, _Process takes
 * over any worm not yet set up, then runs a per-worm cycle: move, warn, bite, hide, and back to
 * moving. The cd timer gates every change of state. _ExitTree returns each worm to the battle node
 * in its saved idle state.
 */
using Godot;

/// <summary>The Dark Worm Bite attack,</summary>
public partial class DarkWormBite : Node
{
   /// <summary>The Warning sign for the Worms.</summary>
   [Export] private Control[] warning;

   /// <summary>The sound that plays when the Dark Worms bite.</summary>
   [Export] private AudioStream attackSound;

   
   /// <summary>The Entities,</summary>
   private Entity[] entities = new Entity[2];
   
   /// <summary>The attack cooldowns.</summary>
   private float[] cd;

   /// <summary>The bounds for the Worms' movement.</summary>
   private float[] x;

   /// <summary>What state each one is in.</summary>
   private int[] state = new int[2];
   
   /// <summary>The maximum speed of the movement.</summary>
   private const float spd = 1.3f;
   
   /// <summary>The Attack animation name.</summary>
   private readonly StringName biteAnim = "Bite";

   /// <summary>The Hide animation name.</summary>
   private readonly StringName hideAnim = "Hide";
   
   /// <summary>The Walk animation name.</summary>
   private readonly StringName walkAnim = "Walk";

   /// <summary>The range for the X axis.</summary>
   private const float maxX = 2.35f;

   /// <summary>The original Z index,</summary>
   private int[] z = new int[2];
   
   /// <summary>Which way the worms move.</summary>
   private bool[] dir = {false, true};

   /// <summary>Their colliders,</summary>
   private CollisionShape2D[] colliders = new CollisionShape2D[2];
   
   /// <summary>Their bullet scripts.</summary>
   private IBullet[] bullets = new IBullet[2];
   
   /// <summary>Which one is active.</summary>
   private int active = -1;


   /// <summary>
   /// Warnings start hidden; they are shown only when a worm enters its warning state.
   /// </summary>
   public override void _EnterTree()
   {
      foreach (var t in warning)
         Main.SetActive(t, false);
   }


   public override void _Ready()
   {
      entities[0] = BattleDR.current.activeBoard.caller.entity;
      cd = new float[]
      {
         GD.RandRange(30, 80), GD.RandRange(30, 80)
      };
      // Patrol bounds sit a fraction of the board width either side of its centre: with board X
      // 320 and width 235, each side is 235 / 2.35 = 100 away, giving 220 and 420.
      x = new[]
      {
         BattleDR.current.activeBoard.GlobalPosition.X - BattleDR.current.activeBoard.boardSize.X / maxX,
         BattleDR.current.activeBoard.GlobalPosition.X + BattleDR.current.activeBoard.boardSize.X / maxX
      };

      foreach (var dw in BattleDR.current.enemies)
      {
         // The second worm must differ from the caller and not be stunned; if none matches,
         // entities[1] stays null and the single-worm movement is used.
         if (dw.id != Entity.IDs.DarkWorm || dw.entity == entities[0] || dw.internalFlags.Contains("Stun"))
            continue;
         
         entities[1] = dw.entity;
         break;
      }
   }


   public override void _Process(double delta)
   {
      for (var i = 0; i < entities.Length; i++)
      {
         if (entities[i] == null)
            continue;
         
         // A null collider marks a worm not yet taken over, so this setup runs once per worm, on
         // its first processed frame.
         if (colliders[i] == null)
         {
            bullets[i] = (IBullet)entities[i].extras[1];
            bullets[i].Visible = true;
            colliders[i] = (CollisionShape2D)entities[i].extras[2];

            entities[i].Reparent(this);
            entities[i].Modulate = Main.colorWhite;
            entities[i].anim.Play(walkAnim);
            // The worms start on opposite corners: with a board size of (100, 60), worm 0 is
            // offset by (45, 27) and worm 1 by (-45, -27).
            entities[i].GlobalPosition = BattleDR.current.activeBoard.GlobalPosition + BattleDR.current.activeBoard.boardSize * (i == 0 ? 0.45f : -0.45f);
            z[i] = entities[i].ZIndex;
            entities[i].ZIndex = 2000;
            // The Busy meta marks the worm while this attack controls it; _ExitTree removes it.
            entities[i].SetMeta("Busy", true);

            if (i == 1)
            {
               // Worm 1 starts on the opposite side of the board, so it is turned to face the
               // other way.
               entities[i].RotationDegrees = 180f;
            }
         }

         if (cd[i] > 0f) cd[i] -= Main.deltaTime;
         
         switch (state[i])
         {
            case 0: //Movement
            
               //Attack.
               if (cd[i] <= 0f)
               {
                  state[i] = 1;
                  cd[i] = 30f;

                  Main.SetActive(warning[i], true);
                  warning[i].GlobalPosition = new Vector2(entities[i].GlobalPosition.X, warning[i].GlobalPosition.Y);
                  // The worm skips movement on the frame it starts warning, and the warning is
                  // placed at its X.
                  continue;
               }
               
               //Movement.
               Vector2 pos = Vector2.Zero;
               // A lone worm follows the soul's X and holds 21 units above or below the board
               // centre.
               if (entities[1] == null)
               {
                  pos = new Vector2(BattleDR.current.soul.GlobalPosition.X, BattleDR.current.activeBoard.GlobalPosition.Y + (i == 0 ? 21 : -21));
               }
               else
               {
                  if (dir[i])
                  {
                     // With two worms, the position is stepped directly and the direction flips
                     // when a bound is passed, so the two sweep back and forth.
                     pos = entities[i].GlobalPosition += Vector2.Left * Main.deltaTime * spd;

                     if (entities[i].GlobalPosition.X < x[0])
                     {
                        dir[i] = false;
                     }
                  }
                  else
                  {
                     pos = entities[i].GlobalPosition += Vector2.Right * Main.deltaTime * spd;

                     if (entities[i].GlobalPosition.X > x[1])
                     {
                        dir[i] = true;
                     }
                  }
               }

               // Eases toward pos by a fraction of the remaining distance each frame, scaled by
               // Main.deltaTime.
               entities[i].GlobalPosition = entities[i].GlobalPosition.Lerp(pos, Main.deltaTime * 0.1f);
            break;


            case 1: //Warning

               if (cd[i] > 0f) continue;
               
               Main.SetActive(warning[i], false);
               Audio.PlaySound(attackSound);
               
               entities[i].anim.Play(biteAnim);
               cd[i] = GD.RandRange(20, 30);
               // The collider is turned on only for the bite and off again at recovery. It is
               // changed deferred, as Godot requires for collision shapes during processing.
               colliders[i].SetDeferred(CollisionShape2D.PropertyName.Disabled, false);
               state[i] = 2;
            break;


            case 2: //Recovery

               if (cd[i] > 0f) continue;
               
               state[i] = 3;
               cd[i] = 20f;

               entities[i].anim.Play(hideAnim);
               
               colliders[i].SetDeferred(CollisionShape2D.PropertyName.Disabled, true);
            break;


            case 3: //Wait

               if (cd[i] > 0f) continue;
               
               state[i] = 0;
               cd[i] = GD.RandRange(30, 80);
               
               entities[i].anim.Play(walkAnim);
               
               // Clearing grazed lets the next bite be grazed again.
               bullets[i].grazed = false;
            break;
         }
      }
   }


   /// <summary>
   /// Skipped worms were never taken over, so only worms that were set up are restored.
   /// </summary>
   public override void _ExitTree()
   {
      for (var i = 0; i < entities.Length; i++)
      {
         if (entities[i] == null)
            continue;
         
         entities[i].Reparent(BattleDR.current);
         entities[i].GlobalPosition = entities[i].battleData.startPos;
         entities[i].ZIndex = z[i];
         entities[i].anim.Play("Idle");
         colliders[i].SetDeferred(CollisionShape2D.PropertyName.Disabled, true);
         entities[i].RotationDegrees = 0f;
         entities[i].RemoveMeta("Busy");
      }
   }
}
