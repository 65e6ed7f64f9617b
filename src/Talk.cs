/*
 * Chooses a text key from the current room, the party, save-file flags and progress values, and
 * passes it to TextSystem.GetText. DoTalk runs a long chain of checks from top to bottom, and the
 * first check that matches requests its key and returns, so moving a check up or down changes
 * which line wins. Many checks go through the private HasFlag helper, which records a flag the
 * first time it is tested, so those lines play only once. When nothing in the chain matches,
 * DoTalk falls back to a random idle line from a party member with an id from 1 to 5.
 */
using Godot;
using System.Collections.Generic;

public class Talk
{
    private static List<StringName> possible = new();
    /// <summary>
    /// Holds the party ids from 1 to 5 that are present in activeParty. It is filled only at the
    /// end of DoTalk, when no specific line applied, and the random fallback picks from it.
    /// </summary>
    private static List<int> speakers = new();
    /// <summary>
    /// Takes no arguments and reads all of its input from static state: Room.current,
    /// Player.instance and SaveFile.current. Because !HasFlag(x) sets x while reading it, a
    /// one-time line is used up only when every condition before it in the same &amp;&amp; chain is
    /// true. HasFlag calls therefore sit last in those chains, and reordering a chain can use up a
    /// flag without playing its line.
    /// </summary>
    public static void DoTalk()
    {

        // Both lists are static and live across calls, so they are emptied first. Without this,
        // speakers would keep the ids from earlier talks and skew the random pick.
        possible.Clear();
        speakers.Clear();
        // Runs before any branch is chosen, so every path, including each early return below, has
        // already called Party.StopMoving.
        Party.StopMoving(true);

        // Runs before the solo test that follows, so a lone Mooch follower in the cafe backrooms
        // gets this line instead of the no-partner text. The && order also keeps followers[0] from
        // being read unless Count is 1.
        if (Room.current.id == Room.IDs.CafeBackrooms && Player.instance.followers.Count == 1 && Player.instance.followers[0].id == Entity.IDs.Mooch)
        {
            TextSystem.GetText("MoochTalkD2");
            return;
        }
        // The party counts as solo when there are no followers or the active party has exactly one
        // member. Both cases return here, so no later check runs with a single-member party.
        if (Player.instance.followers.Count == 0 || SaveFile.current.activeParty.Count == 1)
        {
            if (SaveFile.HasFlag(SaveFile.Flags.KanakoSolo))
            {
                // One-time remark. The first talk with values[25] above 3 plays KanakoGateComment
                // and sets KanakoGateTalk through HasFlag, and every later talk plays
                // KanakoSplitNoTalk. While values[25] is 3 or less, HasFlag is never reached, so
                // the flag stays unset and the remark stays available.
                if (SaveFile.current.values[25] > 3 && !HasFlag(SaveFile.Flags.KanakoGateTalk))
                {
                    TextSystem.GetText("KanakoGateComment");
                }
                else
                {
                    TextSystem.GetText("KanakoSplitNoTalk");
                }
            }
            else
            {
                TextSystem.GetText("TalkNoPartner");
            }
            return;
        }
        // One-time line that needs InJail and values[16] of at least 20. With values[16] at 19 the
        // && chain stops early, so KanakoWardenHelpersTalk is left unset for a later talk.
        if (SaveFile.HasFlag(SaveFile.Flags.InJail) && SaveFile.current.values[16] >= 20 && !HasFlag(SaveFile.Flags.KanakoWardenHelpersTalk))
        {
            TextSystem.GetText("KanakoWardenHelpers");
            return;
        }
        // No flag is involved, so this line repeats on every talk in the supermarket. It also
        // hides all of the day-based checks below for that room.
        if (Room.current.id == Room.IDs.SuperMarket)
        {
            TextSystem.GetText("KanakoMoTalk");
            return;
        }
        // ksaves.Count > 5 means six or more entries. "Saved" is read from the room's tempFlags,
        // not from the save file. The one-time flag is set only after all four earlier conditions
        // pass.
        if (SaveFile.HasFlag(SaveFile.Flags.IsInDW) && SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing) && Room.current.tempFlags.Contains("Saved") && SaveFile.current.ksaves.Count > 5 && !HasFlag(SaveFile.Flags.KanakoSaveTalk))
        {
            TextSystem.GetText("KanakoSaveTalk");
            return;
        }
        // Passing false makes HasFlag a pure query, so talking never sets Day1End. This block
        // covers Day 1. Once Day1End exists the Day 2 block is tried instead, and once Day2End
        // also exists both blocks are skipped and the random fallback runs.
        if (!HasFlag(SaveFile.Flags.Day1End, false))
        {
            // Progress above 11 enables three room lines. Hospital and WildEastSouth repeat on
            // every talk, and the WildEastMain hint repeats until MartletHouseCheckD1 is set. In
            // any other room, control falls through to the checks below.
            if (SaveFile.current.values[SaveFile.gameProgress] > 11)
            {
                if (Room.current.id == Room.IDs.Hospital)
                {
                    TextSystem.GetText("KanakoD1Talk");
                    return;
                }
                if (Room.current.id == Room.IDs.WildEastSouth)
                {
                    TextSystem.GetText("KanakoFishD1");
                    return;
                }
                if (Room.current.id == Room.IDs.WildEastMain && !SaveFile.HasFlag(SaveFile.Flags.MartletHouseCheckD1))
                {
                    TextSystem.GetText("KanakoD1MartHint");
                    return;
                }
            }
            // Plays one post-battle remark, only after BearingFought, before SchoolFountainSealed
            // and never on a WeirdStart run. The three SaveFile.HasFlag calls are queries, and
            // only the last call sets KanakoTalkPostBearingF.
            if (!SaveFile.HasFlag(SaveFile.Flags.SchoolFountainSealed) && SaveFile.HasFlag(SaveFile.Flags.BearingFought) && !SaveFile.HasFlag(SaveFile.Flags.WeirdStart) && !HasFlag(SaveFile.Flags.KanakoTalkPostBearingF))
            {
                // Spared is tested before Caught, so the spare line wins if both flags are
                // present. With neither flag, the fight line plays.
                if (SaveFile.HasFlag(SaveFile.Flags.BearingSpared))
                {
                    TextSystem.GetText("KanakoTalkPostBearSpare");
                }
                else if (SaveFile.HasFlag(SaveFile.Flags.BearingCaught))
                {
                    TextSystem.GetText("KanakoTalkPostBearCatch");
                }
                else
                {
                    TextSystem.GetText("KanakoTalkPostBearFight");
                }
                return;
            }
            // Exact progress values 10 and 11 each end the talk here on every call, with no
            // one-time flag, so the chosen line repeats until progress changes.
            if (SaveFile.current.values[SaveFile.gameProgress] == 10)
            {
                // Before SchoolCheckedLock the generic locked text plays. After it, SchoolCloset
                // gets the trapdoor line and every other room gets the second locked line.
                if (SaveFile.HasFlag(SaveFile.Flags.SchoolCheckedLock))
                {
                    if (Room.current.id == Room.IDs.SchoolCloset)
                    {
                        TextSystem.GetText("KanakoTalkSchoolLockedTrapdoor");
                    }
                    else
                    {
                        TextSystem.GetText("KanakoTalkSchoolLocked2");
                    }
                }
                else
                {
                    TextSystem.GetText("KanakoTalkSchoolLocked");
                }
                return;
            }
            if (SaveFile.current.values[SaveFile.gameProgress] == 11)
            {
                // WardenTalkEndDay1 switches the repeating progress-11 text from the trapdoor line
                // to the post-warden line.
                if (SaveFile.HasFlag(SaveFile.Flags.WardenTalkEndDay1))
                {
                    TextSystem.GetText("KanakoTalkPostWardenDay1");
                }
                else
                {
                    TextSystem.GetText("KanakoTalkPostTrapdoor");
                }
                return;
            }
            // Needs KanakoCommentOnScissors to already be in the save file. The remark then plays
            // once in SchoolDWForest2.
            if (Room.current.id == Room.IDs.SchoolDWForest2 && SaveFile.HasFlag(SaveFile.Flags.KanakoCommentOnScissors) && !HasFlag(SaveFile.Flags.KanakoCommentedOnScissors))
            {
                TextSystem.GetText("KanakoScissorTalk");
                return;
            }
            if (Room.current.id == Room.IDs.SchoolDWForest1)
            {
                // The treasure hint comes before the general forest line. In a room with the
                // "Treasure" temp flag, the first talk gives the hint and the second gives
                // KanakoTalkForestC1. After both, control falls through.
                if (Room.current.tempFlags.Contains("Treasure") && !HasFlag(SaveFile.Flags.ChestHintForestC1))
                {
                    TextSystem.GetText("KanakoChestHintForestC1");
                    return;
                }
                if (!HasFlag(SaveFile.Flags.KanakoTalkForestC1))
                {
                    TextSystem.GetText("KanakoTalkForestC1");
                    return;
                }
            }
            if (Room.current.id == Room.IDs.SchoolDWThormasHouse)
            {
                TextSystem.GetText("KanakoThormasHouse");
                return;
            }
            // Considered only after PencellerChaseRoomFirst. The completion remark outranks the
            // deal remark, so if the minigame is finished before the first talk here, the deal
            // line still plays on the next talk.
            if (Room.current.id == Room.IDs.SchoolDWChase && SaveFile.HasFlag(SaveFile.Flags.PencellerChaseRoomFirst))
            {
                if (SaveFile.HasFlag(SaveFile.Flags.PencellerMinigameCompletedOnce) && !HasFlag(SaveFile.Flags.KanakoPencellerMinigameComplete))
                {
                    TextSystem.GetText("KanakoPencellerMinigameComplete");
                    return;
                }
                if (!HasFlag(SaveFile.Flags.KanakoPencellerComment))
                {
                    TextSystem.GetText("KanakoPencellerDeal");
                    return;
                }
            }
            // This room always returns. The quest line plays while FoxFirstTalk is set and
            // FoxDefeated is not. After FoxGotItem, the text depends on whether Items.HasItem
            // reports FoxNecklace. Otherwise the plain room line plays. None of these set a flag,
            // so they repeat.
            if (Room.current.id == Room.IDs.SchoolDWFoxRoom)
            {
                if (!SaveFile.HasFlag(SaveFile.Flags.FoxDefeated) && SaveFile.HasFlag(SaveFile.Flags.FoxFirstTalk))
                {
                    TextSystem.GetText("KanakoTalkFoxQuest");
                }
                else if (SaveFile.HasFlag(SaveFile.Flags.FoxGotItem))
                {
                    if (Items.HasItem(Items.IDs.FoxNecklace))
                    {
                        TextSystem.GetText("KanakoTalkPostFoxNecklace");
                    }
                    else
                    {
                        TextSystem.GetText("KanakoTalkPostFox");
                    }
                }
                else
                {
                    TextSystem.GetText("KanakoTalkFoxRoom");
                }
                return;
            }
            // A WeirdStart run has only these two Day 1 remarks and skips the whole
            // progress-below-10 block. When neither remark applies, control leaves the Day 1 block
            // and reaches the random fallback.
            if (SaveFile.current.flags.Contains(SaveFile.Flags.WeirdStart))
            {
                if (Room.current.id == Room.IDs.SchoolDWLake && !HasFlag(SaveFile.Flags.KanakoLakeWeird))
                {
                    TextSystem.GetText("KanakoLakeWeird");
                    return;
                }
                // No one-time flag, so this repeats in the fort prison until LuncherFought is set.
                if (Room.current.id == Room.IDs.SchoolDWFortPrison && !SaveFile.HasFlag(SaveFile.Flags.LuncherFought))
                {
                    TextSystem.GetText("KanakoTalkBearPrisonWeird");
                    return;
                }
            }
            else if (SaveFile.current.values[SaveFile.gameProgress] < 10)
            {
                // HasFlag sets KanaAngryTalk in the same test, so values[kanakoAngry] is raised
                // only on the talk that plays this line. It is not raised again while
                // KanaAngryTalk stays set.
                if (SaveFile.HasFlag(SaveFile.Flags.KanaAngryFromBattle) && !HasFlag(SaveFile.Flags.KanaAngryTalk))
                {
                    TextSystem.GetText("KanakoAngryTalk");
                    SaveFile.current.values[SaveFile.kanakoAngry]++;
                    return;
                }
                if (Room.current.id == Room.IDs.SchoolDWFortTreasure)
                {
                    // If SchoolTreasureRoom.instance is null, ?. yields null and ?? turns it into
                    // false, so the event line is skipped.
                    if (SchoolTreasureRoom.instance?.started ?? false)
                    {
                        TextSystem.GetText("TreasureRoomEvent3");
                        return;
                    }
                    // The first talk in the treasure room sets BearFortTreasureTalk and returns,
                    // so the result remarks below can play only from the second talk on.
                    if (!HasFlag(SaveFile.Flags.BearFortTreasureTalk))
                    {
                        TextSystem.GetText("KanakoTalkBearTreasureRoom");
                        return;
                    }
                    if (SaveFile.HasFlag(SaveFile.Flags.BearFortTreasureRoom) && !HasFlag(SaveFile.Flags.KanakoTalkTreasurePost))
                    {
                        // Order of outcomes: BearFortGotTreasure without BearFortTreasureInvFull
                        // gives the won line, and BearFortTreasureInvFull gives the full line
                        // whether or not the treasure flag is set. Anything else gives the lost
                        // line. KanakoTalkTreasurePost was set by the test above, so only one of
                        // the three ever plays.
                        if (SaveFile.HasFlag(SaveFile.Flags.BearFortGotTreasure) && !SaveFile.HasFlag(SaveFile.Flags.BearFortTreasureInvFull))
                        {
                            TextSystem.GetText("KanakoTalkBearTreasureWon");
                        }
                        else if (SaveFile.HasFlag(SaveFile.Flags.BearFortTreasureInvFull))
                        {
                            TextSystem.GetText("KanakoTalkBearTreasureFull");
                        }
                        else
                        {
                            TextSystem.GetText("KanakoTalkBearTreasureLost");
                        }
                        return;
                    }
                }
                if (Room.current.id == Room.IDs.SchoolDWFortPrison)
                {
                    if (!HasFlag(SaveFile.Flags.KanakoTalkBearPrison))
                    {
                        TextSystem.GetText("KanakoTalkBearPrison");
                        return;
                    }
                    // With activate false this check never sets LuncherFought, so the second
                    // prison line repeats until that flag is set.
                    if (!HasFlag(SaveFile.Flags.LuncherFought, false))
                    {
                        TextSystem.GetText("KanakoTalkBearPrison2");
                        return;
                    }
                }
                // When progress is exactly 2, every check from here to the end of the Day 1 block
                // is skipped and the talk goes to the random fallback.
                if (SaveFile.current.values[SaveFile.gameProgress] != 2)
                {
                    if (Room.current.id == Room.IDs.SchoolDWFortBigCorridor && !HasFlag(SaveFile.Flags.KanakoTalkFortBigCorridor))
                    {
                        TextSystem.GetText("KanakoTalkFortBigCorridor");
                        return;
                    }
                    if (Room.current.id == Room.IDs.SchoolDWFortRest && !HasFlag(SaveFile.Flags.KanakoTalkBreakRoom))
                    {
                        TextSystem.GetText("KanakoBreakRoomTalk");
                        return;
                    }
                    if (Room.current.id == Room.IDs.SchoolDWFortLeft)
                    {
                        // Three basketball stages: not yet played, played without
                        // BearFortLeftMinigame, and BearFortLeftMinigame set. Each stage has its
                        // own one-time flag, so if BearFortLeftMinigame is set before any talk
                        // here, the lost remark never plays.
                        if (!SaveFile.HasFlag(SaveFile.Flags.BBallPlayedOnce) && !HasFlag(SaveFile.Flags.BBallKanakoTalk1))
                        {
                            TextSystem.GetText("KanakoBBallRoom");
                            return;
                        }
                        if (SaveFile.HasFlag(SaveFile.Flags.BBallPlayedOnce) && !SaveFile.HasFlag(SaveFile.Flags.BearFortLeftMinigame) && !HasFlag(SaveFile.Flags.BBallKanakoTalk2))
                        {
                            TextSystem.GetText("KanakoBBallLost");
                            return;
                        }
                        if (SaveFile.HasFlag(SaveFile.Flags.BearFortLeftMinigame) && !HasFlag(SaveFile.Flags.BBallKanakoTalk3))
                        {
                            TextSystem.GetText("KanakoBBallWon");
                            return;
                        }
                    }
                    // Both rooms share one flag, so the remark plays once in whichever of the two
                    // the party talks in first.
                    if (Room.current.id == Room.IDs.SchoolDWFortFirstPuzzle || Room.current.id == Room.IDs.SchoolDWFortressRightmost)
                    {
                        if (!HasFlag(SaveFile.Flags.KanakoTalkBFortFirstPRoom))
                        {
                            TextSystem.GetText("KanakoInsideFortTalk");
                            return;
                        }
                    }
                    // Not tied to a room. Once BeatMemoryGame is set, the next talk anywhere that
                    // reaches this point plays the post-game remark.
                    if (SaveFile.current.flags.Contains(SaveFile.Flags.BeatMemoryGame) && !HasFlag(SaveFile.Flags.KanakoMemoryGameRoomAfter))
                    {
                        TextSystem.GetText("KanakoPostMemGame");
                        return;
                    }
                    // Because of &&, the cast to MemoryGame is evaluated only after the room id
                    // matches SchoolDWPenny. That room's eventPointers[1] must hold a MemoryGame,
                    // or the cast throws.
                    if (Room.current.id == Room.IDs.SchoolDWPenny && ((MemoryGame)Room.current.eventPointers[1]).running && !HasFlag(SaveFile.Flags.KanakoMemoryGameInProgress))
                    {
                        TextSystem.GetText("KanakoTalkDuringMemGame");
                        return;
                    }
                    // Also plays outside the Penny room once ForestBridgeChaseC1 is set. It comes
                    // after the in-progress check, so a talk during a running game in that room
                    // gets the in-progress line first.
                    if ((Room.current.id == Room.IDs.SchoolDWPenny || SaveFile.HasFlag(SaveFile.Flags.ForestBridgeChaseC1)) && !HasFlag(SaveFile.Flags.KanakoMemoryGameRoomBefore))
                    {
                        TextSystem.GetText("KanakoBeforeMemoryGame");
                        return;
                    }
                    if (Room.current.id == Room.IDs.SchoolDWBridge && !HasFlag(SaveFile.Flags.KanakoLandscapeDiag))
                    {
                        TextSystem.GetText("KanakoLandscapeTalk");
                        return;
                    }
                    if (Room.current.id == Room.IDs.SchoolDWCenter && !HasFlag(SaveFile.Flags.KanakoTownDiag))
                    {
                        TextSystem.GetText("KanakoTownDiag");
                        return;
                    }
                    if (Room.current.id == Room.IDs.SchoolDWLake && !HasFlag(SaveFile.Flags.KanakoLakeTalk))
                    {
                        TextSystem.GetText("KanakoLakeTalk");
                        return;
                    }
                    // DidApprehendTutorial is only queried, while KanakoTalkAfterTutorial is set
                    // when the remark plays.
                    if (HasFlag(SaveFile.Flags.DidApprehendTutorial, false) && !HasFlag(SaveFile.Flags.KanakoTalkAfterTutorial))
                    {
                        TextSystem.GetText("KanakoAfterWardenTutorial");
                        return;
                    }
                    // Needs two or more apprehended entries. The remark stops being offered once
                    // WardenInnocentTalk is set, even if it never played.
                    if (SaveFile.current.apprehended.Count >= 2 && !SaveFile.HasFlag(SaveFile.Flags.WardenInnocentTalk) && !HasFlag(SaveFile.Flags.KanakoApprehendTalk))
                    {
                        TextSystem.GetText("KanakoTalkApprehend");
                        return;
                    }
                    // totalFights above 6 means at least seven. The weapon remark plays once, on
                    // the first talk after that point.
                    if (SaveFile.current.values[SaveFile.totalFights] > 6 && !HasFlag(SaveFile.Flags.WeaponTalk))
                    {
                        TextSystem.GetText("KanakoTalkWeapon");
                        return;
                    }
                    // Both prison-wing remarks query a boss flag with false and set their own
                    // remark flag. Each therefore plays once, and only before the matching
                    // BearingFought or BearingDefeated flag exists.
                    if (Room.current.id == Room.IDs.DarkPrisonNorth && !HasFlag(SaveFile.Flags.BearingFought, false) && !HasFlag(SaveFile.Flags.KanakoTalkNorthPrisonTalk))
                    {
                        TextSystem.GetText("KanakoTalkPrisonNorth");
                        return;
                    }
                    if (Room.current.id == Room.IDs.DarkPrisonSouth && !HasFlag(SaveFile.Flags.BearingDefeated, false) && !HasFlag(SaveFile.Flags.DarkPrisonSouthTalk))
                    {
                        TextSystem.GetText("KanakoTalkJailSouth");
                        return;
                    }
                    if (Room.current.id == Room.IDs.DarkPrisonRight)
                    {
                        // Before WardenExposited, the first right-wing remark plays once. After
                        // it, and while WarpDoorFirst is unset, the door remark plays once.
                        if (!HasFlag(SaveFile.Flags.WardenExposited, false) && !HasFlag(SaveFile.Flags.DarkPrisonRightTalk))
                        {
                            TextSystem.GetText("KanakoTalkJailRight");
                            return;
                        }
                        if (SaveFile.HasFlag(SaveFile.Flags.WardenExposited) && !SaveFile.HasFlag(SaveFile.Flags.WarpDoorFirst) && !HasFlag(SaveFile.Flags.KTalkPrisonRightBD))
                        {
                            TextSystem.GetText("KTalkDoorFirst");
                            return;
                        }
                    }
                    // Any progress of 1 or more lets this one-time remark through. It sits before
                    // the rescue checks, so it is heard before them whenever progress allows.
                    if (SaveFile.current.values[SaveFile.gameProgress] >= 1 && !HasFlag(SaveFile.Flags.KanakoBearTalk))
                    {
                        TextSystem.GetText("KanakoBearTalk");
                        return;
                    }
                    // At progress exactly 1 both rescue remarks are skipped. The after-rescue
                    // remark needs progress below 1, so it can play only when the KanakoBearTalk
                    // check above did not apply.
                    if (SaveFile.current.values[SaveFile.gameProgress] != 1)
                    {
                        if (SaveFile.current.values[SaveFile.gameProgress] < 1 && !HasFlag(SaveFile.Flags.KanakoFirstDWTalk))
                        {
                            TextSystem.GetText("KanakoTalkAfterRescue");
                            return;
                        }
                        if ((Room.current.id == Room.IDs.SchoolDWAfterKanako2 || Room.current.id == Room.IDs.SchoolDWAfterKanako) && !HasFlag(SaveFile.Flags.KanakoRoomAfterRescueTalk))
                        {
                            TextSystem.GetText("KanakoTalkPencilRoom");
                            return;
                        }
                    }
                }
            }
        }
        else if (!HasFlag(SaveFile.Flags.Day2End, false))
        {
            // Day 2 block, entered only when Day1End is set and Day2End is not. A WeirdStart run
            // skips all of it and goes to the random fallback.
            if (!SaveFile.HasFlag(SaveFile.Flags.WeirdStart))
            {
                // From progress 201 on, only two outcomes remain: the Martlet house line, or the
                // hint in every other room except KetsukaneShop. In KetsukaneShop the talk falls
                // through to the random fallback. Neither line sets a flag.
                if (SaveFile.current.values[SaveFile.gameProgress] >= 201)
                {
                    if (Room.current.id == Room.IDs.MartletHouse)
                    {
                        TextSystem.GetText("KanakoMartletHouseLateDay2");
                        return;
                    }
                    if (Room.current.id != Room.IDs.KetsukaneShop)
                    {
                        TextSystem.GetText("LateDay2LWHint");
                        return;
                    }
                }
                else
                {
                    // The three mine rooms share one sequence. Before MinerStoppedPartyDay2 the
                    // first line plays. MinerGaveSoda outranks MinesGotSoda, and under
                    // MinesGotSoda the variant depends on DrankMineSoda. If the miner has stopped
                    // the party but neither soda flag is set, control continues to the checks
                    // below.
                    if (Room.current.id == Room.IDs.MinesEntrance || Room.current.id == Room.IDs.MinesMiddle || Room.current.id == Room.IDs.MinesTop)
                    {
                        if (!SaveFile.HasFlag(SaveFile.Flags.MinerStoppedPartyDay2))
                        {
                            TextSystem.GetText("KanakoMinesDay2_1");
                            return;
                        }
                        if (SaveFile.HasFlag(SaveFile.Flags.MinerGaveSoda))
                        {
                            TextSystem.GetText("KanakoMinesDay2_3");
                            return;
                        }
                        if (SaveFile.HasFlag(SaveFile.Flags.MinesGotSoda))
                        {
                            if (SaveFile.HasFlag(SaveFile.Flags.DrankMineSoda))
                            {
                                TextSystem.GetText("KanakoMinesDay2_2B");
                            }
                            else
                            {
                                TextSystem.GetText("KanakoMinesDay2_2");
                            }
                            return;
                        }
                    }
                    else if (SaveFile.HasFlag(SaveFile.Flags.KanakoDateDay2Start) && !SaveFile.HasFlag(SaveFile.Flags.KanakoDateDay2))
                    {
                        TextSystem.GetText("KanakoD2DateHint");
                        return;
                    }
                    if (Room.current.id == Room.IDs.SadiesHouse)
                    {
                        TextSystem.GetText("KanakoSadieHouse1");
                        return;
                    }
                    if (Room.current.id == Room.IDs.WildEastSouth && !HasFlag(SaveFile.Flags.KanakoFishFirstTalk))
                    {
                        TextSystem.GetText("KanakoFishD2");
                        return;
                    }
                    // Same key as the Day 1 hospital line, and it repeats because no flag is
                    // involved.
                    if (Room.current.id == Room.IDs.Hospital)
                    {
                        TextSystem.GetText("KanakoD1Talk");
                        return;
                    }
                    // Every Chujin dark-world remark needs ChujinFountainSealed to be unset. Once
                    // it is set, Day 2 talks that get this far fall through to the random
                    // fallback.
                    if (!SaveFile.HasFlag(SaveFile.Flags.ChujinFountainSealed))
                    {
                        // These three room checks run before the progress switch, so they apply at
                        // any progress value.
                        if (Room.current.id == Room.IDs.ChujinDWSpireBoss && SaveFile.HasFlag(SaveFile.Flags.TosterAltD2))
                        {
                            TextSystem.GetText("TalkAlt");
                            return;
                        }
                        if (Room.current.id == Room.IDs.ChujinDWArchiveSecret && SaveFile.HasFlag(SaveFile.Flags.GanchoEncounter) && !HasFlag(SaveFile.Flags.PostGanchoKanakoTalk))
                        {
                            TextSystem.GetText("KanakoPostGancho");
                            return;
                        }
                        if (Room.current.id == Room.IDs.ChujinDWArchiveElevator && !HasFlag(SaveFile.Flags.C2ElevatorTalk))
                        {
                            TextSystem.GetText("C2ArchivesElevatorTalk");
                            return;
                        }
                        // Cases 27, 26, 24, 23, 22 and 20 handle exact progress values. Every
                        // other value, including 21 and 25, goes to default. A break that ends a
                        // case leads to the random fallback.
                        switch (SaveFile.current.values[SaveFile.gameProgress])
                        {
                            case 27:
                                // The breaks in this inner switch leave only the inner switch.
                                // After a room whose remark was already heard, or a room that is
                                // not listed, the ChujinSavedC2 check below is still tried.
                                switch (Room.current.id)
                                {
                                    case Room.IDs.ChujinDWSpireDrop:
                                        if (!HasFlag(SaveFile.Flags.SpireChujinDropRoomTalk))
                                        {
                                            TextSystem.GetText("SpireDropRoomTalk2");
                                            return;
                                        }
                                        break;

                                    case Room.IDs.ChujinDWSpireCenter:
                                        if (!HasFlag(SaveFile.Flags.SpireChujinFountainTalk))
                                        {
                                            TextSystem.GetText("SpireCenterRoomTalk2");
                                            return;
                                        }
                                        break;

                                    case Room.IDs.ChujinDWSpireTheater:
                                        if (!HasFlag(SaveFile.Flags.ChujinTheaterTalk))
                                        {
                                            TextSystem.GetText("SpireChujinTheaterTalk");
                                            return;
                                        }
                                        break;
                                }
                                // Plays once, in any room at progress 27 that did not return a
                                // room remark above.
                                if (!HasFlag(SaveFile.Flags.ChujinSavedTalk))
                                {
                                    TextSystem.GetText("ChujinSavedC2");
                                    return;
                                }
                                break;

                            case 26:
                                switch (Room.current.id)
                                {
                                    case Room.IDs.ChujinDWSpireCenter:
                                        if (!HasFlag(SaveFile.Flags.SpireCenterTalk1))
                                        {
                                            TextSystem.GetText("SpireCenterRoomTalk1");
                                            return;
                                        }
                                        break;
                                    case Room.IDs.ChujinDWSpireDrop:
                                        if (!HasFlag(SaveFile.Flags.SpireDropTalk1))
                                        {
                                            TextSystem.GetText("SpireDropRoomTalk1");
                                            return;
                                        }
                                        break;
                                    case Room.IDs.ChujinDWSpireTheater:
                                    case Room.IDs.ChujinDWSpireBoss:
                                        // Theater and boss rooms share SpireDarknessTalk, so the
                                        // darkness line plays once for the two rooms combined.
                                        if (!HasFlag(SaveFile.Flags.SpireDarknessTalk))
                                        {
                                            TextSystem.GetText("SpireDarknessTalk");
                                            return;
                                        }
                                        break;
                                }
                                break;

                            case 24:
                                if (Room.current.id == Room.IDs.ChujinDWArchivePuzzle1 || Room.current.id == Room.IDs.ChujinDWArchivePuzzle2 || Room.current.id == Room.IDs.ChujinDWArchivePuzzle3)
                                {
                                    // In puzzle room 2 the first talk gives MirrorPuzzleKanako1.
                                    // KanakoArchiveMessTalk then plays once in whichever puzzle
                                    // room is next, followed by the room-specific remarks.
                                    // MirrorPuzzleKanako2 has no one-time flag and repeats until
                                    // ArchivesGotPass2 is set.
                                    if (Room.current.id == Room.IDs.ChujinDWArchivePuzzle2 && !HasFlag(SaveFile.Flags.C2Puzzle2Talk))
                                    {
                                        TextSystem.GetText("MirrorPuzzleKanako1");
                                        return;
                                    }
                                    if (!HasFlag(SaveFile.Flags.KanakoArchiveMessTalk))
                                    {
                                        TextSystem.GetText("KanakoArchiveMessTalk");
                                        return;
                                    }
                                    if (Room.current.id == Room.IDs.ChujinDWArchivePuzzle1 && SaveFile.HasFlag(SaveFile.Flags.C2ArchPuzzle1) && !HasFlag(SaveFile.Flags.AxisNoticeTalk))
                                    {
                                        TextSystem.GetText("AxisSplitNotice");
                                        return;
                                    }
                                    if (Room.current.id == Room.IDs.ChujinDWArchivePuzzle2 && !SaveFile.HasFlag(SaveFile.Flags.ArchivesGotPass2))
                                    {
                                        TextSystem.GetText("MirrorPuzzleKanako2");
                                        return;
                                    }
                                }
                                break;
                            case 23:
                                // Each talk uses up at most one of these one-time lines, in this
                                // order. With RangerEvent set and nothing heard yet, four talks
                                // give the ranger, fountain, toaster and upstairs lines. Without
                                // RangerEvent, the first talk gives the fountain line and
                                // RangerTalk stays unset.
                                if (SaveFile.HasFlag(SaveFile.Flags.RangerEvent) && !HasFlag(SaveFile.Flags.RangerTalk))
                                {
                                    TextSystem.GetText("KanakoRangerTalk");
                                    return;
                                }
                                if (!HasFlag(SaveFile.Flags.KanakoFountainTalk))
                                {
                                    TextSystem.GetText("KanakoFountainTalk");
                                    return;
                                }
                                if (!HasFlag(SaveFile.Flags.KanakoTosterTalk))
                                {
                                    TextSystem.GetText("KanakoToasterTalk");
                                    return;
                                }
                                // UpstairsTalk2 is shared with case 22, so if that line was heard
                                // there, it is skipped here.
                                if (!HasFlag(SaveFile.Flags.UpstairsTalk2))
                                {
                                    TextSystem.GetText("KanakoUpstairsTalk2");
                                    return;
                                }
                                break;
                            case 22:
                                // The upstairs pair plays only while BunBun is in
                                // SaveFile.current.followers. The first-talk line comes before the
                                // shared UpstairsTalk2 line.
                                if (SaveFile.current.followers.Contains(Entity.IDs.BunBun))
                                {
                                    if (!HasFlag(SaveFile.Flags.FirstUpstairsTalk))
                                    {
                                        TextSystem.GetText("KanakoUpstairsFirstTalk");
                                        return;
                                    }
                                    if (!HasFlag(SaveFile.Flags.UpstairsTalk2))
                                    {
                                        TextSystem.GetText("KanakoUpstairsTalk2");
                                        return;
                                    }
                                }
                                // Repeats on every talk in ChujinDWPostTram4 once the upstairs
                                // lines are used up or BunBun is absent.
                                if (Room.current.id == Room.IDs.ChujinDWPostTram4)
                                {
                                    TextSystem.GetText("KanakoTalkCityEndDW2");
                                    return;
                                }
                                break;
                            case 20:
                                // Progress 20 splits on KanakoTakenByCraneD2. Before that flag,
                                // Kanako's lines play; after it, the Axis lines below follow the
                                // same room layout. The break inside this if keeps control from
                                // reaching the Axis lines.
                                if (!SaveFile.HasFlag(SaveFile.Flags.KanakoTakenByCraneD2))
                                {
                                    if (Room.current.id == Room.IDs.ChujinDWInsideTrain)
                                    {
                                        TextSystem.GetText("KanakoTramTalk");
                                        return;
                                    }
                                    if (Room.current.id == Room.IDs.ChujinDWFactoryStation)
                                    {
                                        // The tram counter is created at 0 if the room has none
                                        // yet, so the lookups that follow find an entry. GD.Print
                                        // writes the value to Godot's output, and the value is
                                        // appended to the key: a stored 2 makes the key
                                        // KanakoTramTalk2.
                                        if (!Room.current.tempValue.ContainsKey(ChujinDWEvents.tram))
                                        {
                                            Room.current.tempValue.Add(ChujinDWEvents.tram, 0);
                                        }
                                        GD.Print(Room.current.tempValue[ChujinDWEvents.tram]);
                                        TextSystem.GetText("KanakoTramTalk" + Room.current.tempValue[ChujinDWEvents.tram]);
                                        return;
                                    }
                                    // In any other room at this stage, the post-claw line plays
                                    // once. ClawTalk is shared with the Axis variant below, so
                                    // only one of the two post-claw lines is ever heard.
                                    if (!HasFlag(SaveFile.Flags.ClawTalk))
                                    {
                                        TextSystem.GetText("KanakoTalkPostClaw");
                                        return;
                                    }
                                    break;
                                }
                                if (Room.current.id == Room.IDs.ChujinDWInsideTrain)
                                {
                                    TextSystem.GetText("AxisTramTalk");
                                    return;
                                }
                                if (Room.current.id == Room.IDs.ChujinDWFactoryStation)
                                {
                                    // Same counter handling as the Kanako branch. A missing entry
                                    // starts at 0, which gives AxisTramTalk0.
                                    if (!Room.current.tempValue.ContainsKey(ChujinDWEvents.tram))
                                    {
                                        Room.current.tempValue.Add(ChujinDWEvents.tram, 0);
                                    }
                                    GD.Print(Room.current.tempValue[ChujinDWEvents.tram]);
                                    TextSystem.GetText("AxisTramTalk" + Room.current.tempValue[ChujinDWEvents.tram]);
                                    return;
                                }
                                if (!HasFlag(SaveFile.Flags.ClawTalk))
                                {
                                    TextSystem.GetText("AxisTalkPostClaw");
                                    return;
                                }
                                break;
                            default:
                                // Progress 21 is handled inside default by this if. With TramAltD2
                                // set, KanakoAltTalk repeats on every talk. Without
                                // KanakoFollowing, the solo Axis lines play once each.
                                if (SaveFile.current.values[SaveFile.gameProgress] == 21)
                                {
                                    if (SaveFile.HasFlag(SaveFile.Flags.TramAltD2))
                                    {
                                        TextSystem.GetText("KanakoAltTalk");
                                        return;
                                    }
                                    if (!SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing) && !HasFlag(SaveFile.Flags.AxisSoloTalk))
                                    {
                                        TextSystem.GetText("AxisSoloTalk");
                                        return;
                                    }
                                    if (Room.current.id == Room.IDs.ChujinDWPostTram3 && !SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing) && !HasFlag(SaveFile.Flags.AxisTrashPuzzleTalk))
                                    {
                                        TextSystem.GetText("AxisTrashPuzzleTalk");
                                        return;
                                    }
                                }
                                // Default values up to 24, such as 21 or anything below 20, get
                                // the factory and Kanako-following lines. 25 and values above 27
                                // reach none of them.
                                if (SaveFile.current.values[SaveFile.gameProgress] <= 24)
                                {
                                    if (Room.current.id == Room.IDs.ChujinDWFactoryLeft && !SaveFile.HasFlag(SaveFile.Flags.FactoryPuzzle2) && !HasFlag(SaveFile.Flags.TalkFactoryLeft))
                                    {
                                        TextSystem.GetText("KanakoTalkFactoryLeft");
                                        return;
                                    }
                                    if (Room.current.id == Room.IDs.ChujinDWFactoryRight && !HasFlag(SaveFile.Flags.TalkFactoryRight))
                                    {
                                        TextSystem.GetText("KanakoTalkCh2SplitGate");
                                        return;
                                    }
                                    if (SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing))
                                    {
                                        if (SaveFile.HasFlag(SaveFile.Flags.DW2TownTVEvent) && !HasFlag(SaveFile.Flags.AxisPuzzleTalk))
                                        {
                                            TextSystem.GetText("AxisPuzzleTalk");
                                            return;
                                        }
                                        if (SaveFile.HasFlag(SaveFile.Flags.AxisFollowing) && !HasFlag(SaveFile.Flags.AxisFirstTalk))
                                        {
                                            TextSystem.GetText("AxisFirstTalk");
                                            return;
                                        }
                                        if ((Room.current.id == Room.IDs.ChujinDWSouthPuzzle || Room.current.id == Room.IDs.ChujinDWBeforeTown) && !HasFlag(SaveFile.Flags.KanakoTalkWaterGun))
                                        {
                                            TextSystem.GetText("KanakoTalkCapacitorRoom");
                                            return;
                                        }
                                        if (SaveFile.HasFlag(SaveFile.Flags.DW2Overview) && !HasFlag(SaveFile.Flags.DW2PlanTalk))
                                        {
                                            TextSystem.GetText("DW2PlanTalk");
                                            return;
                                        }
                                        // Before AxisEvent, the slide line depends on the player's
                                        // GlobalPosition.Y and repeats: Y of 59 gives
                                        // KanakoTalkDW2Slide and Y of 60 gives
                                        // KanakoTalkDW2Slide2. After AxisEvent, the Axis slide
                                        // line plays once.
                                        if (Room.current.id == Room.IDs.ChujinDWLongSlide)
                                        {
                                            if (!SaveFile.HasFlag(SaveFile.Flags.AxisEvent))
                                            {
                                                if (Player.entity.GlobalPosition.Y < 60f)
                                                {
                                                    TextSystem.GetText("KanakoTalkDW2Slide");
                                                }
                                                else
                                                {
                                                    TextSystem.GetText("KanakoTalkDW2Slide2");
                                                }
                                                return;
                                            }
                                            if (!HasFlag(SaveFile.Flags.AxisTalkSlide))
                                            {
                                                TextSystem.GetText("AxisTalkSlide");
                                                return;
                                            }
                                        }
                                        if (Room.current.id == Room.IDs.ChujinDWFirstCorridor)
                                        {
                                            TextSystem.GetText("KanakoTalkDW2FirstCorridor");
                                            return;
                                        }
                                        // The two Day 2 school lines are offered only while
                                        // JuneRecessDay2 is unset, and they repeat.
                                        if (!SaveFile.HasFlag(SaveFile.Flags.JuneRecessDay2))
                                        {
                                            if (Room.current.id == Room.IDs.SchoolMain)
                                            {
                                                TextSystem.GetText("TalkSchoolDay2");
                                                return;
                                            }
                                            if (Room.current.id == Room.IDs.SchoolCloset)
                                            {
                                                TextSystem.GetText("TalkSchoolDay2_Closet");
                                                return;
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        // Reached when no earlier check returned, which includes every talk once Day2End is set.
        // Ids are tested from 1 to 5 in turn, so speakers ends up in ascending id order.
        for (int i = 1; i < 6; i++)
        {
            if (SaveFile.current.activeParty.Contains(i))
            {
                speakers.Add(i);
            }
        }
        // The index must fall within 0..speakers.Count - 1, so at least one party id from 1 to 5 has
        // to be in activeParty when this point is reached. Each present member has the same
        // weight. With members 1 and 3, for example, speakers is [1, 3] and each is picked half the
        // time.
        switch (speakers[Main.RandomRange(0, speakers.Count - 1)])
        {
            // Each case matches one party id. Id 1 has a WeirdStart variant, and the other ids
            // have one line each.
            case 1:
                if (SaveFile.current.flags.Contains(SaveFile.Flags.WeirdStart))
                {
                    TextSystem.GetText("KanakoNoTalkWeird");
                }
                else
                {
                    TextSystem.GetText("KanakoNoTalk");
                }
                break;
            case 2:
                TextSystem.GetText("AxisNoTalk");
                break;
            case 3:
                TextSystem.GetText("JuneNoTalk");
                break;
            case 4:
                TextSystem.GetText("MelodyNoTalk");
                break;
            case 5:
                TextSystem.GetText("GizmoNoTalk");
                break;
        }
    }

    /// <summary>
    /// Returns true if the flag is already in SaveFile.current.flags. Otherwise it returns false
    /// and, unless activate is false, adds the flag through SaveFile.AddFlag. As long as the flag
    /// stays set, !HasFlag(x) in DoTalk is true on the first call and false on every later one.
    /// </summary>
    static bool HasFlag(SaveFile.Flags flag, bool activate = true)
    {
        if (SaveFile.current.flags.Contains(flag)) return true;
        // With activate false the method is a plain query, so DoTalk only reads flags such as
        // Day1End, Day2End and LuncherFought and never sets them.
        if (activate)
            SaveFile.AddFlag(flag);
        return false;
    }
}
