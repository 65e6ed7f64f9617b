/*
 * A sprite block that is either raised (solid) or lowered (passable) and flips state whenever
 * Switch is called on the puzzle block group it joins. The raised flag drives both the collider,
 * changed with SetDeferred, and the texture index. When a block rises, it checks the player's base
 * entity and split entity for overlap. It moves each overlapping one to the nearest free spot 20
 * units from the block's centre along one of the testDir directions.
 */
using System.Collections.Generic;
using System.Linq;

using Godot;

public partial class TwoStateBlock : Sprite2D
{
    /// <summary>
    /// True means solid with the collider enabled, and selects sprites[1].
    /// </summary>
    [Export] bool raised;
    /// <summary>
    /// Needs at least two textures: index 0 for lowered, index 1 for raised.
    /// </summary>
    [Export] Texture2D[] sprites;
    [Export] Vector2[] testDir = new Vector2[] { Vector2.Left, Vector2.Right, Vector2.Up, Vector2.Down };
    [Export] CollisionShape2D collider;
    /// <summary>
    /// Reused buffer, cleared and refilled on each raise.
    /// </summary>
    List<Entity> entities = new List<Entity> ();
    
    public override void _Ready () {
        AddToGroup (Room.puzzleBlockGroup);
        
        // A lowered block starts with its collider disabled; SetDeferred applies the change at
        // idle time, not immediately.
        if (!raised) {
            //Disable the collider
            collider.SetDeferred (CollisionShape2D.PropertyName.Disabled, true);
        }
        UpdateSprite ();
    }

    public void Switch () {
        raised = !raised;
        
        // The player re-checks its collisions deferred, after this state change has taken effect.
        Player.instance.CallDeferred (Player.MethodName.DelayedColCheck);

        collider.SetDeferred (CollisionShape2D.PropertyName.Disabled, !raised);

        if (raised) {
            entities.Clear ();
            entities.Add (Player.instance.baseEntity);
            if (Player.instance.splitEntity != null) {
                entities.Add (Player.instance.splitEntity);
            }

            for (int i = 0; i < entities.Count; i++) {
                // Both rects treat GlobalPosition as the centre, so a block at (100,100) of size
                // (16,16) spans (92,92) to (108,108); any shape other than RectangleShape2D makes
                // the cast throw.
                var blockRect = new Rect2 (GlobalPosition - ((RectangleShape2D)collider.Shape).Size / 2f, ((RectangleShape2D)collider.Shape).Size);
                var entityRect = new Rect2 (entities[i].GlobalPosition - ((RectangleShape2D)entities[i].collider.Shape).Size / 2f, ((RectangleShape2D)entities[i].collider.Shape).Size);

                if (blockRect.Intersects (entityRect)) {
                    var validPositions = new List<Vector2> ();
                    //Check if we can move to any of the target dirs
                    for (int j = 0; j < testDir.Length; j++) {
                        // Candidates are measured from the block's centre, and a point counts as
                        // free when a raycast on mask 1 hits nothing.
                        var point = GlobalPosition + testDir[j] * 20f;
                        if (Common.DoRaycast (point, 1u) == null) {
                            validPositions.Add (point);
                        }
                    }

                    // If no direction is free, the entity stays where it is, still overlapping.
                    if (validPositions.Count > 0) {
                        //Choose the nearest valid position
                        validPositions = validPositions.OrderBy ((x) => x.DistanceSquaredTo (entities[i].GlobalPosition)).ToList ();
                        entities[i].GlobalPosition = validPositions[0];
                    }
                }
            }
        }
        UpdateSprite ();
    }
    
    void UpdateSprite () {
        Texture = sprites[raised ? 1 : 0];
    }

    public override void _ExitTree () {
        RemoveFromGroup (Room.puzzleBlockGroup);
    }
}
