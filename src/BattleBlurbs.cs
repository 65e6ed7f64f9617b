using System.Linq;
using Godot;

[GlobalClass]
public partial class BattleBlurbs : Resource
{
    //blocks this statement from being played
    [Export] public bool cant;
    //the turns this statement can be played on
    //set to -1 to disable
    [Export] public int turn = -1;
    //player's latest action id
    //set to -1 to disable
    [Export] public int lastAct = -1;
    //what chance this statement has to be played
    //set to -1 to disable
    [Export] public int weight = 1;

    //check for what cell the current bullet is (useful for bullets that fire twice)
    //set to -1 to disable
    [Export] public int bulletBoardID = -1;
    //no randomness; just plays the statement at the specified index instead
    //set to -1 to disable
    [Export] public int overrideIndex = -1;
    //the amount of enemies that must be in the battle for this blurb to show up
    //set to -1 to disable
    [Export] public int enemyAmt = -1;
    //can set the hp percentage of the caller to be less-than or equal to the entered percentage
    [Export] public float hpPercent = -1f;
    //can set the text scale of the caller's blurbs
    [Export] public float textScale = 1f;
    //the correspond sequence to play when the blurb appears; [actionID, limit, bulletboard]
    //null is none; size here doesn't matter at all
    [Export] public int[] sequence = null;
    //the caller's current heat must be in between overheat[0] and overheat[1] for this blurb to show up
    [Export] public float[] overheat = null;
    //the size of the dialogue box
    [Export] public Vector2 size = new(55f, 32f);
    //the offset of the name bar, taken from the desired dialogue box offset
    [Export] public Vector2 offset = new(-15f, 0f);
    //chat bubble scalar - scales based on the dialogue length (a paramount of 1 means the stretch ratio will be 1:1)
    [Export] public Vector2 sizeMult = new(1.25f, 1f);
    //animation for the speaker
    //null is the default 0 index animation
    [Export] public string anim = null;
    //sound for the speaker
    //if this is null, it uses the specified character's talk sound instead
    [Export] public string diagSound = null;

    /// <summary>
    /// The Limit lists only block when every listed flag is set at once; a single matching flag is
    /// not enough. The Need lists require every listed flag. Null and empty lists are both treated
    /// as no rule.
    /// </summary>
    [ExportSubgroup("Flags", "")]
    //must be a statement written in internalFlags that'll enable this (if attached to an enemy)
    [Export] public Godot.Collections.Array<StringName> internalNeed = null;
    //the blurb will not be said if all of the following are true (if attached to an enemy)
    [Export] public Godot.Collections.Array<StringName> internalLimit = null;
    //must be a statement written in tempFlags that'll enable this (if attached to an encounter)
    [Export] public Godot.Collections.Array<StringName> battleNeed = null;
    //the blurb will not be said if all of the following are true (if attached to an encounter)
    [Export] public Godot.Collections.Array<StringName> battleLimit = null;

    //not cant, to account for flags
    public bool Can(Battlers caller) =>
        (cant == false &&
        (turn <= -1 || BattleDR.current.turn == turn) &&
        (hpPercent <= 0f || caller.HPPercent() <= hpPercent) &&
        (lastAct <= -1 || caller.latestAct.Contains((Acts.IDs)lastAct)) &&
        (bulletBoardID <= -1 || BattleDR.current.lastBoard.Contains(bulletBoardID)) &&
        (internalNeed == null || internalNeed.Count == 0 || internalNeed.All(x => (caller.internalFlags.Contains(x)))) &&
        (internalLimit == null || internalLimit.Count == 0 || !internalLimit.All(x => (caller.internalFlags.Contains(x)))) &&
        (battleNeed == null || battleNeed.Count == 0 || battleNeed.All(x => (BattleDR.current.tempFlags.Contains(x)))) &&
        (battleLimit == null || battleLimit.Count == 0 || !battleLimit.All(x => (BattleDR.current.tempFlags.Contains(x)))) &&
        (enemyAmt == -1 || BattleDR.current.enemies.Count == enemyAmt) &&
        (CheckOverheat(in caller)));

    //check if the generator's heat is within overheat[0] and overheat[1]
    private bool CheckOverheat(in Battlers caller)
    {
        // Any missing piece means no heat rule: a null or one-element overheat, or a caller with
        // no hot gimmick meta, passes the check.
        if (overheat == null || overheat.Length < 2 || !caller.HasMeta(BattleDR.hotGimmick))
        {
            // Returning true keeps the blurb available instead of blocking it when heat isn't
            // tracked.
            return true;
        }

        float heat = caller.GetMeta(BattleDR.hotGimmick).As<float>();
        // Both bounds are inclusive, so overheat = [0.5, 1] accepts a heat of exactly 0.5 or 1; if
        // overheat[0] is above overheat[1], no heat passes.
        return heat >= overheat[0] && heat <= overheat[1];
    }
}
