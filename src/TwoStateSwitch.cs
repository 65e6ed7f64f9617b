/*
 * An interactable area that acts when the player entity or a node tagged as a water bullet enters
 * it, or when the player interacts with it. It plays a sound and calls Switch on every member of
 * the puzzle block group, including itself. The switch's own Switch flips its colour and sets
 * wait, which blocks further hits until UpdateSprite clears it.
 */
using Godot;

public partial class TwoStateSwitch : Area2D, Interacteable
{
    [Export] public bool isBlue;
    [Export] AnimationPlayer anim;
    [Export] AudioStream sound;

    readonly StringName blueAnim = "Blue";
    readonly StringName redAnim = "Red";
    readonly StringName switchAnim = "Switch";

    bool wait;

    public override void _Ready () {
        AddToGroup (Room.puzzleBlockGroup);

        if (isBlue) {
            anim.Play (blueAnim);
            // Skips one second into the blue animation, so a switch that starts blue shows its
            // settled pose.
            anim.Advance (1);
        }
        
        AreaEntered += Hit;
    }

    public void Interact () {
        Hit (Player.entity);
        // Gives input back to the player after the interaction.
        Player.instance.canInput = true;
    }

    void Hit (Node other) {
        bool isWaterBullet = other.HasMeta (Enemy.waterTag);

        if (!wait && (other == Player.entity || isWaterBullet)) {
            Audio.PlaySound (sound);
            // This switch is in the group too, so its own Switch runs along with the blocks.
            Main.tree.CallGroup (Room.puzzleBlockGroup, MethodName.Switch);

            if (isWaterBullet) {
                // A water bullet is destroyed only when it actually triggered the switch.
                CommonEvents.DestroyWaterBullet (other);
            }
        }
    }

    void Switch () {
        isBlue = !isBlue;
        wait = true;

        anim.Play (switchAnim);
    }

    void UpdateSprite () {
        anim.Play (isBlue ? blueAnim : redAnim);
        wait = false;
    }
    
    public override void _ExitTree () {
        RemoveFromGroup (Room.puzzleBlockGroup);
    }
}
