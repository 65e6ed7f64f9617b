/*
 * Moves the party between the light and dark worlds as coroutines that run a frame per yield.
 * DarkWorldTransitionRoutine draws the active party toward a point, hides them, sets IsInDW,
 * converts light-world items, loads the target room, fades and places the party there. ReturnToLW
 * does the reverse: it gathers and lifts the party into a fade, loads SchoolSupplyCave, clears
 * IsInDW, runs day-specific dialogue and converts items back last. Both read and write the shared
 * SaveFile.current, Party.party and Room.current, and index the active party by slot, so every
 * position array must hold one entry per active member. The door and twinkle routines are separate
 * looping effects started through Coroutine.Start.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class DarkWorldTransition : Control
{
    [Export] public Control[] doors;
    [Export] public CpuParticles2D[] sideParts;
    [Export] public CpuParticles2D[] partyParts;
    [Export] public Control cover;
    [Export] public Sprite2D[] playerSprites;
    [Export] public Node2D center;
    [Export] public Node2D holder;
    [Export] public AudioStreamPlayer[] audios;

    // One entry per day, read by CommonEvents.DayAnim: the BBCode and the dark-world guide set
    // into the "DayComplete" card, and the HP the day's end takes from the player.
    public static readonly string[] transitionTags = ["[color=yellow]", "[color=orange]", "[color=red]", "[color=purple]"];
    public static readonly string[] charCutsceneDark = ["Kanako", "Chujin", "Kanako", "Chujin"];
    public static readonly int[] dmgValues = [1, 2, 3, 4];
    /// <summary>
    /// Played in order once the card closes: the "complete" jingle as a sound, the rest as music.
    /// </summary>
    public static readonly Audio.AudioBlock[] endMusic = [
        new() { stream = GD.Load<AudioStream>("res://Audio/Sounds/snd_daycomplete.ogg") },
        new() { stream = GD.Load<AudioStream>("res://Audio/Music/AUDIO_STORY.ogg") },
    ];

    public static IEnumerator DarkWorldTransitionRoutine(Vector2[] partyPos, Room.IDs target, Vector2[] targetPoints, Vector2 animPoint, bool fast = false, bool setCamAtEnd = true, int blink = 0)
    {
        // The fast variant cuts any playing "snd_dtrans" sound on the system player and starts its
        // own quicker sound, and later fades from white instead of clear.
        if (fast)
        {
            Audio.StopSoundsWithName(Audio.system, "snd_dtrans");
            Audio.PlaySound("snd_dtrans_dw_fast.ogg");
        }

        int partyCount = SaveFile.current.activeParty.Count;
        float playerAnimVal = 0;
        // A zero offset marks a slot not yet rolled, so the loop rerolls until none is exactly
        // zero. Each offset is a random length from 0 to 40 along the direction from the entity
        // holder to the member's start, plus up to ±20 jitter on each axis. With an empty party,
        // Any is false and nothing is rolled.
        Vector2[] wobbleOffsets = new Vector2[partyCount];
        while (wobbleOffsets.Any(w => w == Vector2.Zero))
        {
            for (int i = 0; i < wobbleOffsets.Length; i++)
            {
                if (wobbleOffsets[i] == Vector2.Zero)
                    wobbleOffsets[i] = Mathf.Abs(GD.Randf() * 40f) * Room.current.entityHolder.GlobalPosition.DirectionTo(partyPos[i]) + new Vector2(Main.RandomRange(-20f, 20f), Main.RandomRange(-20f, 20f));
            }
        }
        // Each member slides from its start toward animPoint plus its own offset; the blend value
        // rises by deltaTime × 0.75 per step, so it reaches 1 once deltaTime has summed to about
        // 1.33.
        for (; ; )
        {
            for (int i = 0; i < partyCount; i++)
            {
                Party.party[SaveFile.current.activeParty[i]].oEntity.GlobalPosition = partyPos[i].Lerp(animPoint + wobbleOffsets[i], playerAnimVal);
            }
            yield return null;
            playerAnimVal = Mathf.MoveToward(playerAnimVal, 1f, Main.deltaTime * 0.75f);
            if (playerAnimVal >= 1f)
                break;
        }

        for (int i = 0; i < partyCount; i++)
        {
            // Members are hidden here and only shown again after the new room is loaded and the
            // fade is done.
            Party.party[SaveFile.current.activeParty[i]].oEntity.anim.Play(null, 0);
            Party.party[SaveFile.current.activeParty[i]].oEntity.Visible = false;
        }

        Enemy wanderer = null;
        // Only in CornTunnel, the first Enemy found within 150 units of the player is hidden
        // through the room change and shown again once the fade completes.
        if (Room.current.id == Room.IDs.CornTunnel)
        {
            foreach (Node n in Room.current.FindChildren("*", "", true, false))
            {
                if (n is Enemy enemy && enemy.GlobalPosition.DistanceTo(Player.entity.GlobalPosition) <= 150f)
                {
                    wanderer = enemy;
                    wanderer.Visible = false;
                    break;
                }
            }
        }
        // IsInDW is set before items convert and before the room loads.
        SaveFile.AddFlag(SaveFile.Flags.IsInDW);
        // The light-world items take their dark-world forms, as ReturnToLW turns them back.
        ConvertItemsToDW();
        Room.LoadRoom(target, true);
        CameraController.instance.GlobalPosition = animPoint;
        
        Color fadeColor;
        if (fast)
            fadeColor = Main.colorWhite;
        else
            fadeColor = Main.colorClear;
        float fadeTransition = 20;
        CameraController.Transition(fadeColor, fadeTransition);
        // Waits for the camera fade to finish before the wanderer and party reappear.
        while (!CameraController.transitionRoutine.done)
            yield return null;
        if (wanderer != null)
            wanderer.Visible = true;

        for (int i = 0; i < partyCount; i++)
        {
            // targetPoints needs at least one entry per active party member.
            Party.party[SaveFile.current.activeParty[i]].oEntity.GlobalPosition = targetPoints[i];
            Party.party[SaveFile.current.activeParty[i]].oEntity.Visible = true;
            // The dark-world look, as ReturnToLW takes it off again.
            Player.SetDWMod(Party.party[SaveFile.current.activeParty[i]].oEntity);
        }
        // The trail still holds the light-world room's steps.
        Player.instance.ResetFollowStep();
        // When setCamAtEnd is false, the camera's follow target is left as it was.
        if (setCamAtEnd)
            CameraController.instance.follow = Player.entity;
    }

    public static void ConvertItemsToDW()
    {
        // The heirloom depends on FoxSpared: if spared it becomes FoxNecklace armor, otherwise
        // FoxStaff weapon. If that category is full, it stays in lwItems and the general loop
        // below judges it by its own item data.
        if (SaveFile.current.lwItems.Contains(Items.IDs.KetsukaneHeirloom))
        {
            if (SaveFile.HasFlag(SaveFile.Flags.FoxSpared) && !Items.CheckFull(Items.Type.Equip))
            {
                SaveFile.current.lwItems.Remove(Items.IDs.KetsukaneHeirloom);
                SaveFile.current.dwArmor.Add(Items.IDs.FoxNecklace);
            }
            else if (!SaveFile.HasFlag(SaveFile.Flags.FoxSpared) && !Items.CheckFull(Items.Type.Weapon))
            {
                SaveFile.current.lwItems.Remove(Items.IDs.KetsukaneHeirloom);
                SaveFile.current.dwWeapon.Add(Items.IDs.FoxStaff);
            }
        }

        // Walks backward so RemoveAt never shifts an entry not yet visited. Because each add can
        // fill a category, the last items in lwItems get first claim on free space; items skipped
        // because their type is full stay in the light-world list.
        for (int i = SaveFile.current.lwItems.Count - 1; i >= 0; i--)
        {
            Items.IDs itemID = SaveFile.current.lwItems[i];
            // Fullness is checked on the light-world item's type, while the list the equivalent
            // lands in follows the equivalent's own type.
            if (!Texts.items[itemID].convert || Texts.items[itemID].dwEquiv == Items.IDs.None || Items.CheckFull(Texts.items[itemID].type))
                continue;
            SaveFile.current.lwItems.RemoveAt(i);
            switch (Texts.items[Texts.items[itemID].dwEquiv].type)
            {
                case Items.Type.Normal:
                    SaveFile.current.dwItems.Add(Texts.items[itemID].dwEquiv);
                    break;
                case Items.Type.Weapon:
                    SaveFile.current.dwWeapon.Add(Texts.items[itemID].dwEquiv);
                    break;
                case Items.Type.Equip:
                    SaveFile.current.dwArmor.Add(Texts.items[itemID].dwEquiv);
                    break;
                case Items.Type.Key:
                    SaveFile.current.dwKey.Add(Texts.items[itemID].dwEquiv);
                    break;
                default:
                    break;
            }
        }
    }

    public static void ConvertItemsToLW()
    {
        // Keys, armor, weapons and then items are appended to lwItems in that order, each list
        // last-to-first, with no capacity check.
        ConvertToLW(ref SaveFile.current.dwKey);
        ConvertToLW(ref SaveFile.current.dwArmor);
        ConvertToLW(ref SaveFile.current.dwWeapon);
        ConvertToLW(ref SaveFile.current.dwItems);
    }

    static void ConvertToLW(ref List<Items.IDs> list)
    {
        for (int i = list.Count - 1; i >= 0; i--)
        {
            Items.IDs itemID = list[i];
            // Items not marked convert, or with no light-world equivalent, stay in their
            // dark-world list.
            if (!Texts.items[itemID].convert || Texts.items[itemID].lwEquiv == Items.IDs.None)
                continue;
            list.RemoveAt(i);
            SaveFile.current.lwItems.Add(Texts.items[itemID].lwEquiv);
        }
    }

    /// <summary>
    /// Never ends by itself: plays a twinkle sound at a pitch from 0.975 to 1.025, then waits a
    /// random 15 to 20 units of deltaTime before the next one.
    /// </summary>
    static IEnumerator DarkWorldTwinkles()
    {
        float twinkTime = 0;

        for (; ; )
        {
            if (twinkTime > 0)
            {
                twinkTime -= Main.deltaTime;
            }
            else
            {
                twinkTime = Main.RandomRange(15, 20);
                Audio.PlaySound("snd_dtrans_twinkle.ogg", 1f, Main.RandomRange(0.975f, 1.025f), false);
            }

            yield return null;
        }
    }

    static IEnumerator DarkWorldDoorAnim(DarkWorldTransition dwt, bool fast)
    {
        // Fast mode opens 4 doors 10 units apart at pitch 1.05; otherwise 6 doors 12 apart, so
        // doors needs that many entries. Each door runs in its own coroutine, so their growth
        // overlaps.
        for (int i = 0; i < (fast ? 4 : 6); i++)
        {

            Audio.PlaySound("snd_dtrans_square.ogg", 1f, fast ? 1.05f : 1f);
            Coroutine.Start(DarkWorldIndividualDoor(dwt.doors[i]));

            float time = fast ? 10f : 12f;
            float counter = 0f;
            while (counter < time)
            {
                yield return null;
                counter += Main.deltaTime;
            }
        }
    }

    static IEnumerator DarkWorldIndividualDoor(Control door)
    {
        // Outside SchoolCloset each door restarts as a centered 40×60 box; in SchoolCloset it
        // keeps its current size.
        if (Room.current.id != Room.IDs.SchoolCloset)
        {
            door.Size = new Vector2(40f, 60f);
            door.Position = door.Size / -2f;
        }
        Vector2 start = door.Size;
        door.Visible = true;
        float time = 50f;
        for (float counter = 0f; counter <= time; counter += Main.deltaTime)
        {
            // Over 50 units the door grows to ten times its start size and turns 0 to 10 degrees.
            // Position and pivot keep it centered on the origin. At counter 25 a 40×60 door is
            // 220×330, at position (-110,-165) with pivot (110,165).
            door.Size = start.Lerp(start * 10f, counter / time);
            door.Position = door.Size / -2f;
            door.PivotOffset = door.Position * -1f;
            door.RotationDegrees = Mathf.Lerp(0f, 10f, counter / time);
            yield return null;
        }
    }
    /// <summary>
    /// Gathers the party, lifts them into a fade (white unless fadeColor is given), loads
    /// SchoolSupplyCave, fades to endColor (clear by default) and converts items back.
    /// CommonEvents nodes needs at least four entries and one per party member.
    /// </summary>
    public static IEnumerator ReturnToLW(Color? fadeColor = null, Color? endColor = null)
    {
        int partyCount = SaveFile.current.activeParty.Count;
        // Colliders stay off until the very end, so the scripted moves are not blocked.
        Party.ChangeCollider(false);
        Audio.ChangeMusic(null, 3f);
        Party.UpdateFollowerEntities();
        // The camera pans to 40 units above the fourth event node while the party gathers.
        Coroutine.Start(CameraController.Pan(CommonEvents.instance.nodes[3].GlobalPosition + (Vector2.Up * 40), 0.75f, true));

        Vector2[] startPos = Party.GetPositions();
        {
            float time = 10f;
            int p;
            for (float counter = 0; counter < time; counter += Main.deltaTime)
            {
                for (p = 0; p < partyCount; p++)
                {
                    // Over 10 units each member slides from its current spot to the event node of
                    // the same slot index.
                    Party.party[SaveFile.current.activeParty[p]].oEntity.GlobalPosition = startPos[p].Lerp(CommonEvents.instance.nodes[p].GlobalPosition, counter / time);
                }
                yield return null;
            }
        }
        Vector2 offset = Vector2.Up * 200f;
        startPos = Party.GetPositions();

        Audio.PlaySound("snd_dtrans_lw.ogg");
        for (int i = 0; i < partyCount; i++)
        {
            Party.party[SaveFile.current.activeParty[i]].oEntity.anim.Play("Jumped3");
        }
        // The 250-unit fade runs alongside the party's rise of 200 units, eased by SmoothStep over
        // the same 250.
        CameraController.Transition(fadeColor ?? Main.colorWhite, 250);
        {
            float toCenter = 250f;

            int p;
            for (float counter = 0f; counter <= toCenter; counter += Main.deltaTime)
            {
                for (p = 0; p < partyCount; p++)
                {
                    Party.party[SaveFile.current.activeParty[p]].oEntity.GlobalPosition = startPos[p].Lerp(startPos[p] + offset, Mathf.SmoothStep(0f, 1f, counter / toCenter));
                }
                yield return null;
            }
        }
        while (!CameraController.transitionRoutine.done)
            yield return null;
        // One extra frame passes before the room load, and another after it before the party is
        // placed in the new room.
        yield return null;
        Room.LoadRoom(Room.IDs.SchoolSupplyCave, true);
        CameraController.instance.follow = Player.entity;
        SaveFile.current.flags.Remove(SaveFile.Flags.IsInDW);
        yield return null;
        int slot;
        for (slot = 0; slot < partyCount; slot++)
        {
            Party.party[SaveFile.current.activeParty[slot]].oEntity.animMod = Entity.AnimMods.None;
            Party.party[SaveFile.current.activeParty[slot]].oEntity.LookAt(Vector2.Down, false, DiagonalMove.DownDir.None);
            // The new room needs one event pointer per active party member.
            Party.party[SaveFile.current.activeParty[slot]].oEntity.Position = Room.current.eventPointers[slot].GlobalPosition;
        }
        {
            float time = 30;
            for (float counter = 0; counter < time; counter += Main.deltaTime)
                yield return null;
        }
        CameraController.Transition(endColor ?? Main.colorClear, 100f);
        while (!CameraController.transitionRoutine.done)
            yield return null;
        // Only one branch runs. Before Day1End, the ReturnToLWDay1 text plays and progress becomes
        // 12. Otherwise, on day 2 after the warden talk, the PostWardenDWDay2 text plays once,
        // guarded by its flag, and progress becomes 13. Each waits until the text box is hidden.
        if (!SaveFile.HasFlag(SaveFile.Flags.Day1End))
        {
            string key = "ReturnToLWDay1";
            TextSystem.GetText(in key);
            while (TextSystem.instance.Visible)
                yield return null;
            SaveFile.current.values[SaveFile.gameProgress] = 12;
        }
        else if (!SaveFile.HasFlag(SaveFile.Flags.Day2End) && SaveFile.HasFlag(SaveFile.Flags.WardenTalkDay2) && !SaveFile.HasFlag(SaveFile.Flags.PostWardenOutDWTalkDay2))
        {
            string key = "PostWardenDWDay2";
            TextSystem.GetText(in key);
            while (TextSystem.instance.Visible)
                yield return null;
            SaveFile.AddFlag(SaveFile.Flags.PostWardenOutDWTalkDay2);
            SaveFile.current.values[SaveFile.gameProgress] = 13;
        }
        Player.instance.ResetFollowStep();
        Party.ChangeCollider(true);
        // Items convert back only after the dialogue, so they are still in dark-world form while
        // it plays.
        ConvertItemsToLW();
    }
}
