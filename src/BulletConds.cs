using System.Linq;
using Godot;
using Godot.Collections;

/// <summary>
/// Bullet conditions
/// </summary>
[GlobalClass]
public partial class BulletConds : Resource
{
    /// <summary>
    /// The higher the weight, more likely this pattern will be chceked
    /// </summary>
    [Export] public int weight = 1;

    /// <summary>
    /// This condition cannot be triggered by these Acts (untested)
    /// </summary>
    [Export] public Array<Acts.IDs> lastActIsNot;

    /// <summary>
    /// If true, last act must be the same as "lastAct"
    /// </summary>
    [Export] public bool exactMatch;

    /// <summary>
    /// Chooses how enemy HP is measured against hpPercentGreater and hpPercentLower. Average is
    /// stored as 0 and OnlyOne as 1, so renumbering changes what existing resources load as.
    /// </summary>
    public enum HPPercentCheck { Average = 0, OnlyOne = 1}

    /// <summary>
    /// The needed Act. Leave default for any (untested)
    /// </summary>
    [Export] public int lastAct = -1;

    /// <summary>
    /// Binds only on this turn, indexed form 0. Leave as -1 to have no effect.
    /// </summary>
    [Export] public int onlyOnTurn = -1;

    /// <summary>
    /// This condition will be triggered only after x turns passed
    /// </summary>
    [Export] public int order = -1;

    /// <summary>
    /// This condition will be triggered only first x turns
    /// </summary>
    [Export] public int orderLimit = 9999;

    /// <summary>
    /// This condition will be triggered every x turns.
    /// </summary>
    [Export] public int everyXTurns = -1;
    
    /// <summary>
    /// This condition will be triggered only until this number of turn.
    /// </summary>
    [Export] public int turnBelow = -1;

    /// <summary>
    /// This condition will be triggered only after this number of turn.
    /// </summary>
    [Export] public int turnAbove = -1;

    /// <summary>
    /// This condition will be triggered only if enemy has more than X% (0 - 100) HP
    /// </summary>
    [Export] public float hpPercentGreater = -1;
    /// <summary>
    /// This condition will be triggered only if enemy has less than X% (0 - 100) HP
    /// </summary>
    [Export] public float hpPercentLower = -1;

    /// <summary>
    /// Enemy has to be one of these
    /// </summary>
    [Export] public Array<Entity.IDs> neededGroup;

    
    /// <summary>
    /// Special condition.
    /// </summary>
    [Export] public bool special = false;
    

    /// <summary>
    /// Story flags from the save file. Every flag in "need" must be set, and any flag in "limit"
    /// blocks this pattern.
    /// </summary>
    [ExportSubgroup("Flags")]
    [Export] public Array<SaveFile.Flags> need;
    /// <summary>
    /// An empty or null list is meant to add no restriction.
    /// </summary>
    [Export] public Array<SaveFile.Flags> limit;

    /// <summary>
    /// CHECK is the global battle-wise bool flags: has the player been warned not to censor, etc.
    /// </summary>
    [Export] public Array<StringName> battleFlagNeed;
    /// <summary>
    /// These work like need and limit above, but use battle-wide flags keyed by StringName.
    /// </summary>
    [Export] public Array<StringName> battleFlagLimit;

    /// <summary>
    /// Individual internal flags
    /// </summary>
    [Export] public Array<StringName> internalNeeds;
    /// <summary>
    /// These flags belong to the individual enemy rather than the whole battle. setInternal below
    /// writes to the same set, so a pattern can lock itself out through internalLimit after it runs
    /// once.
    /// </summary>
    [Export] public Array<StringName> internalLimit;

    /// <summary>
    /// What flags to set to true after the act is preformed
    /// </summary>
    [Export] public Array<StringName> setInternal;

    /// <summary>
    /// Whether caller may use this pattern on the current turn. Special patterns are left to the
    /// special pick and never come up here.
    /// </summary>
    public bool CanDo(Battlers caller)
    {
        int turn = BattleDR.current.turn;
        float hp = caller.HPPercent() * 100;
        if (special || (onlyOnTurn > -1 && turn != onlyOnTurn) || turn < order || turn >= orderLimit)
            return false;
        if ((everyXTurns > 0 && turn % everyXTurns != 0) || (turnBelow > -1 && turn >= turnBelow) || (turnAbove > -1 && turn <= turnAbove))
            return false;
        if ((hpPercentGreater > -1 && hp <= hpPercentGreater) || (hpPercentLower > -1 && hp >= hpPercentLower))
            return false;
        if (lastAct > -1 && (exactMatch ? !caller.latestAct.SequenceEqual([(Acts.IDs)lastAct]) : !caller.latestAct.Contains((Acts.IDs)lastAct)))
            return false;
        if (lastActIsNot?.Any(caller.latestAct.Contains) == true)
            return false;
        if (neededGroup?.Count > 0 && !neededGroup.All(x => BattleDR.current.enemies.Any(y => y.id == x)))
            return false;
        if (!SaveFile.HasFlags(need) || limit?.Any(SaveFile.HasFlag) == true)
            return false;
        if ((battleFlagNeed?.All(BattleDR.current.tempFlags.Contains) == false) || battleFlagLimit?.Any(BattleDR.current.tempFlags.Contains) == true)
            return false;
        return internalNeeds?.All(caller.internalFlags.Contains) != false && internalLimit?.Any(caller.internalFlags.Contains) != true;
    }
}
