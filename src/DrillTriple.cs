using Godot;

/// <summary>Triple Drill attack.</summary>
public partial class DrillTriple : Control
{
   /// <summary>The Node that has all forms.</summary>
   [Export] private Node2D pivot;
   
   /// <summary>The actual drills.</summary>
   [Export] private Blank[] drills;


   public override void _EnterTree()
   {
      Blue();
   }


   /// <summary>Activate the Blue Soul drill.</summary>
   private void Blue()
   {
      // Exactly one drill, index r, becomes blue and the rest become normal. Graze flags reset for
      // the new pattern.
      int r = Main.RandomRange(0, 2);

      for (var i = 0; i < drills.Length; i++)
      {
         drills[i].grazed = false;
         if (i == r)
         {
            drills[i].Modulate = Main.colorCyan;
            drills[i].type = IBullet.Type.Blue;
         }
         else
         {
            drills[i].Modulate = Main.colorWhite;
            drills[i].type = IBullet.Type.Normal;
         }
      }
   }


   /// <summary>
   /// Rotating the pivot mirrors all drills, and a new blue drill is picked each flip.
   /// </summary>
   public void Flip()
   {
      pivot.RotationDegrees += 180f;
      Blue();
   }
}
