using Godot;
using System.Collections;

/// <summary>The Drill Launch bullet attack for the Darkner.</summary>
public partial class DrillLaunch : Node2D
{
   /// <summary>The prefab for the actual drill.</summary>
   [Export] private Node2D drill;

   /// <summary>The Entity.</summary>
   private Entity entity;
   
   /// <summary>The delay between launches.</summary>
   private float cd = delay;

   /// <summary>The horizontal range for the movement.</summary>
   private float targetX;
   
   /// <summary>The characters original Z index,</summary>
   private int originalZ;

   /// <summary>The routine.</summary>
   private Coroutine routine;
   
   /// <summary>The delay between launches.</summary>
   private const float delay = 30f;


   public override void _EnterTree()
   {
      entity = BattleDR.current.activeBoard.caller.entity;
      entity.Modulate = Main.colorWhite;

      // The target X is fixed one board width to the right of this node.
      targetX = GlobalPosition.X + BattleDR.current.activeBoard.boardSize.X;
      originalZ = entity.ZIndex;
      entity.ZIndex = 4000;
   }


   public override void _ExitTree()
   {
      entity.anim.Play("Idle");
      entity.GlobalPosition = entity.startPos;
      
      // True only when a routine exists and has not finished.
      if (!routine?.done ?? false)
         Coroutine.Stop(routine, false);

      entity.anim.SpeedScale = 1f;
      entity.ZIndex = originalZ;
   }


   public override void _Process(double delta)
   {
      // The drill stops tracking while a launch runs.
      if (!routine?.done ?? false)
         return;
      
      if (cd > 0f)
      {
         entity.doTrail = true;
         cd -= Main.deltaTime;
         // The drill eases toward the soul's height plus 15, keeping X at targetX.
         entity.GlobalPosition = entity.GlobalPosition.Lerp(new Vector2(targetX, BattleDR.current.soul.GlobalPosition.Y + 15f), Main.deltaTime * 0.15f);
      }
      else
      {
         entity.doTrail = false;
         // No launch while the board timer is at or below delay. cd still resets, so the next
         // check waits a full delay.
         if (BattleDR.current.activeBoard.timer > delay)
            routine = Coroutine.Start(Launch());
         cd = delay;
      }
   }


   /// <summary>Launch the Drill.</summary>
   private IEnumerator Launch()
   {
      // The animation runs at double speed for the whole launch. _ExitTree resets it if the launch
      // is stopped early.
      entity.anim.SpeedScale = 2f;
      entity.anim.Play("Attack");
      
      for (float i = 0f; i < 15f; i += Main.deltaTime)
         yield return null;
      
      Audio.PlaySound("snd_enemy_bullet_shot.wav", 0.9f, 0.8f);
      
      var drillBullet = (MoveAhead)BattleDR.NewBullet(drill, entity.GlobalPosition + new Vector2(-20f, -15f), this);

      for (float i = 0f; i < 15f; i += Main.deltaTime)
         yield return null;

      entity.anim.SpeedScale = 1f;
      entity.anim.Play("Idle");
   }
}
