/*
 * Manages the player's item pockets held in SaveFile.current: the IDs enum numbers every item, and
 * static methods sort, add, find, remove and use items across the dark-world pockets (dwItems,
 * dwWeapon, dwArmor, dwKey), the light-world pocket lwItems and storage. Methods read per-item
 * data from Texts.items and the IsInDW flag to pick a pocket. RemoveItem and HasItem can also
 * reach into the EQUIP slots of the active party. AddItem does no capacity check, so callers pair
 * it with CheckFull. UseItem runs an item's effect first and only then takes the item out of its
 * pocket.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;

public partial class Items : Godot.Node
{
    /// <summary>
    /// Shared static value that starts at None, the -1 sentinel that no real item uses.
    /// </summary>
    public static IDs lastUsed = IDs.None;

    /// <summary>
    /// Values count up from None = -1, so BallOfJunk is 0, ToyGun is 1 and so on. RemoveItem and
    /// HasItem compare these numbers against EQUIP slots cast to int, where -1 marks an empty slot.
    /// Inserting or reordering entries therefore shifts every later number and changes what an
    /// equipped slot value refers to.
    /// </summary>
    public enum IDs
    {
        None = -1,
        BallOfJunk,
        ToyGun,
        SpikedClub,
        CorkPistol,
        LeatherVest,
        LeatherPoncho,
        Hat,
        ShinyMedal,
        BrickCandy,
        RevivalMint,
        PopRock,
        RawGunpowder,
        WantedPoster,
        Peashooter,
        SoftballBat,
        KanakoPhone,
        TensionBit,
        TensionGem,
        TensionMax,
        GoldenBell,
        FoxNecklace,
        KetsukaneHeirloom,
        FoxStaff,
        RedLetter,
        AxisGloves,
        BearPin,
        HomemadeLunch,
        KingFeast,
        SafetyVest,
        SpaceGun,
        RobotFist,
        SafetyGoggles,
        TrueBat,
        BaseballCap,
        MagicRing,
        Firecracker,
        Bomb,
        GuardianMitt,
        GiantScrewdriver,
        FoxKey,
        JumboCandy,
        OilyTea,
        FluffyBand,
        RBJerky,
        BrokenFlashlight,
        Flashbang,
        MetalPipe,
        MetalKanabo,
        KeyShardA,
        KeyShardB,
        KeyShardC,
        KeyChardD,
        DarkKey,
        Motherboard,
        Lasso,
        UselessRock,
        FakeCoin,
        CornChowder,
        CornBuffet,
        DarkGun,
        TradingCard1,
        TradingCard2,
        TradingCard3,
        TradingCard4,
        TradingCard5,
        SpireCard,
        BrokenCanister,
        BrokenShower,
        RedLetterKey,
        OrigamiWeapon,
        OrigamiTalisman,
        RoboAlleyKey,
        CloudSlipper,
        RoboCoffee,
        Waffer,
        PinScarf,
        PinGun,
        ElevatorCard,
        SadieMirror,
        MineSoda,
        MirrorBadge,
        CopperCoil,
        SpireKey,
        CottonCandy,
        HPBangle,
        KeyShardE,
        OvenMitt,
        TPNecklace,
        VideoTape,
        BrokenSpray,
        KetsuNecklace, Pebble, OldWrench, BloomingFrostJuice, RedScarf, Trenchcoat,
        WorkHat, MetalKey, GoSword, FoamShield, IlluminatingLance, Trident,
        RoyalKnife, BrokenCD, PistonSpoon, ElectricToothbrush, PowerStapler, PurpleScarf,
        PurpleCardigan, GaleKippah, GaleScarf, PumpkinJuice, SoccerBall, BeautyTreatment,
        RefreshingTreatment, EnlighteningTreatment, SausageNCast, WeeBurger, ThousandOJs, HealingBook,
        BullyWhip, TalkingPencil, Gunblade, DanielLetter, PhoenixLetter,
        BloomingLetterShin, BloomingLetterTherapist, RosesAreBlue, Sword, TerrierBlade, WhoopsieDaisies,
        Icecream, DarkKatana, VacuumSword, ScalpelSword, HandMirror,
        EnergyDrink, Chowder, RedCard, BlueCard, SavePoint, RedRibbon,
        Laptop, CornKeyDark, CornKeyLight, CornKeySilver, Syringe, SilverKey,
        HolyEmpowerment, GreenCard, GoldKey, Firebomb, BrokenPhone, EnigmaticMemo,
        StrangeNote, eleccAmplifier, DarkincenseIncense, Endure, Pierce
    }

    /// <summary>
    /// Pocket kinds that AddItem, RemoveItem and HasItem map onto SaveFile lists. Money has no list
    /// here, so it falls to the default cases; RemoveItem and HasItem return false for it.
    /// </summary>
    public enum Type
    {
        Normal,
        Key,
        Weapon,
        Equip,
        Money,
        LightWorld,
        Storage,
        DarkWorld
    }

    /// <summary>
    /// Per-item flags; tossable and consumable both default to true unless set.
    /// </summary>
    public class Data
    {
        public Type type;
        public bool tossable = true;
        public bool consumable = true;
    }

    /// <summary>
    /// Moves weapons, armor and key items found in dwItems into their own pockets and leaves other
    /// items in place. The loop runs from the end so that RemoveAt never shifts an index still to
    /// be visited. Example: with dwItems [W1, N, W2], where W1 and W2 are weapons, i=2 moves W2,
    /// i=1 skips N and i=0 moves W1. This leaves dwWeapon ending in W2, W1 and dwItems as [N].
    /// Moved items land in reverse order, and no capacity check is made.
    /// </summary>
    public static void FixDWInvPockets() 
    {
        for (int i = SaveFile.current.dwItems.Count-1; i >= 0; i--) 
        {
            Items.IDs item = SaveFile.current.dwItems[i];
            switch (Texts.items[item].type) 
            {
                case Type.Weapon:
                    SaveFile.current.dwWeapon.Add(SaveFile.current.dwItems[i]);
                    SaveFile.current.dwItems.RemoveAt(i);
                    break;
                case Type.Equip:
                    SaveFile.current.dwArmor.Add(SaveFile.current.dwItems[i]);
                    SaveFile.current.dwItems.RemoveAt(i);
                    break;
                case Type.Key:
                    SaveFile.current.dwKey.Add(SaveFile.current.dwItems[i]);
                    SaveFile.current.dwItems.RemoveAt(i);
                    break;
            }
        }
    }

    /// <summary>
    /// Reports whether a pocket has reached its cap: 48 for weapons and 48 for armor. Normal, Key
    /// and DarkWorld are all judged by the dwItems count against 12. LightWorld, Storage and Money
    /// are never reported full here.
    /// </summary>
    public static bool CheckFull(Type inv) 
    {
        switch (inv) 
        {
            case Type.Weapon:
                return SaveFile.current.dwWeapon.Count >= 48;
            case Type.Equip:
                return SaveFile.current.dwArmor.Count >= 48;
            case Type.Normal or Type.Key or Type.DarkWorld:
                if (SaveFile.current.dwItems.Count >= 12) return true;
                break;
            default:
                return false;
        }
        return false;
    }

    /// <summary>
    /// Adds without any capacity check; call CheckFull first. Money and unknown types are ignored.
    /// </summary>
    public static void AddItem(IDs id, Type inv) 
    {
        switch (inv) 
        {
            case Type.Weapon:
                SaveFile.current.dwWeapon.Add(id);
                break;
            case Type.Equip:
                SaveFile.current.dwArmor.Add(id);
                break;
            case Type.Key:
                SaveFile.current.dwKey.Add(id);
                break;
            case Type.Normal:
                // Normal items follow the current world: the IsInDW flag sends them to dwItems,
                // otherwise they go to lwItems.
                if (SaveFile.current.flags.Contains(SaveFile.Flags.IsInDW)) 
                {
                    SaveFile.current.dwItems.Add(id);
                    break;
                }
                else
                {
                    SaveFile.current.lwItems.Add(id);
                    break;
                }
            case Type.LightWorld:
                SaveFile.current.lwItems.Add(id);
                break;
            case Type.DarkWorld:
                SaveFile.current.dwItems.Add(id);
                break;
            case Type.Storage:
                SaveFile.current.storage.Add(id);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Searches pockets in a fixed order: dwItems, dwWeapon, dwArmor, dwKey, lwItems, storage. A
    /// given pouch limits the search to that kind, and null searches them all. Normal and DarkWorld
    /// both mean dwItems. The first match is removed and true is returned, so only one occurrence
    /// goes per call.
    /// </summary>
    public static bool RemoveItem(Items.IDs id, Type? pouch = null, bool checkEquipped = false)
    {
        if ((pouch is Type.Normal or Type.DarkWorld or null) && SaveFile.current.dwItems.Remove(id)) return true;

        if (pouch is Type.Weapon or null)
        {
            if (SaveFile.current.dwWeapon.Remove(id)) return true;

            // Equipped gear is only considered after the pocket misses, so a loose copy is taken
            // before one a party member wears. Example: RemoveItem(Sword, Type.Weapon, true) with
            // no Sword in dwWeapon, but with the second active member's EQUIP[0] equal to
            // (int)Sword, sets that slot to -1 and returns true.
            if (checkEquipped)
            {
                for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
                {
                    if (Party.party[SaveFile.current.activeParty[i]].EQUIP[0] == (int)id)
                    {
                        Party.party[SaveFile.current.activeParty[i]].EQUIP[0] = -1;
                        return true;
                    }
                }
            }
        }


        // Armor uses slots 1 and 2, with slot 1 checked first for each member. Slot 0 is the
        // weapon slot. Only one slot on one member is cleared per call.
        if (pouch is Type.Equip or null)
        {
            if (SaveFile.current.dwArmor.Remove(id)) return true;

            if (checkEquipped)
            {
                for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
                {
                    if (Party.party[SaveFile.current.activeParty[i]].EQUIP[1] == (int)id)
                    {
                        Party.party[SaveFile.current.activeParty[i]].EQUIP[1] = -1;
                        return true;
                    }
                    else if (Party.party[SaveFile.current.activeParty[i]].EQUIP[2] == (int)id)
                    {
                        Party.party[SaveFile.current.activeParty[i]].EQUIP[2] = -1;
                        return true;
                    }
                }
            }
        }

        if ((pouch is Type.Key or null) && SaveFile.current.dwKey.Remove(id)) return true;
        
        if ((pouch is Type.LightWorld or null) && SaveFile.current.lwItems.Remove(id)) return true;

        if ((pouch is Type.Storage or null) && SaveFile.current.storage.Remove(id)) return true;

        return false;
    }

    /// <summary>
    /// Follows RemoveItem's pocket order and pouch filter but changes nothing. Here checkEquipped
    /// defaults to true, so by default an item worn by the active party counts as held.
    /// </summary>
    public static bool HasItem(Items.IDs id, Type? pouch = null, bool checkEquipped = true)
    {
        if ((pouch is Type.Normal or Type.DarkWorld or null) && SaveFile.current.dwItems.Contains(id)) return true;

        if (pouch is Type.Weapon or null)
        {
            if (SaveFile.current.dwWeapon.Contains(id)) return true;

            if (checkEquipped)
            {
                for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
                {
                    if (Party.party[SaveFile.current.activeParty[i]].EQUIP[0] == (int)id)
                    {
                        return true;
                    }
                }
            }
        }


        if (pouch is Type.Equip or null)
        {
            if (SaveFile.current.dwArmor.Contains(id)) return true;

            if (checkEquipped)
            {
                for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
                {
                    if (Party.party[SaveFile.current.activeParty[i]].EQUIP[1] == (int)id)
                    {
                        return true;
                    }
                    else if (Party.party[SaveFile.current.activeParty[i]].EQUIP[2] == (int)id)
                    {
                        return true;
                    }
                }
            }
        }

        if ((pouch is Type.Key or null) && SaveFile.current.dwKey.Contains(id)) return true;
        
        if ((pouch is Type.LightWorld or null) && SaveFile.current.lwItems.Contains(id)) return true;

        if ((pouch is Type.Storage or null) && SaveFile.current.storage.Contains(id)) return true;

        return false;
    }

    /// <summary>
    /// Stops player input and party movement through CallDeferred, so those calls run at the end of
    /// the current frame rather than before the effect below.
    /// </summary>
    public static void UseItem(Items.IDs id)
    {
        Player.instance.CallDeferred(nameof(Player.StopInput));
        Player.instance.CallDeferred(nameof(Player.PartyStop));

        // The hat toggles the player's Hat animation and the HatIsOn flag on each use instead of
        // showing item dialogue.
        if (id == Items.IDs.Hat)
        {
            Party.StopMoving(true);
            if (Player.entity.animMod!=Entity.AnimMods.Hat)
            {
                Player.entity.animMod = Entity.AnimMods.Hat;
                Player.entity.UpdateAnim(true);
                TextSystem.GetText("EquipHat");
                SaveFile.AddFlag(SaveFile.Flags.HatIsOn);
            }
            else
            {
                Player.entity.animMod = Entity.AnimMods.None;
                Player.entity.UpdateAnim(true);
                TextSystem.GetText("RemoveHat");
                SaveFile.current.flags.Remove(SaveFile.Flags.HatIsOn);
            }
        }
        else if (Texts.items[id].useDiag?.Length>0)
        {
            // A leading '@' marks the rest of useDiag as an event name, so "@Foo" runs event Foo;
            // any other text is passed to TextSystem.GetText.
            if (Texts.items[id].useDiag[0] == '@')
                CommonEvents.DoEvent(Texts.items[id].useDiag.Remove(0,1));
            else
                TextSystem.GetText(in Texts.items[id].useDiag);
        }
        else if (Texts.items[id].callEvent?.Length>0)
        {
            // Only reached when useDiag is null or empty, so an item with both fields set shows
            // its dialogue and skips callEvent.
            CommonEvents.DoEvent(Texts.items[id].callEvent);
        }

        // Consumption also applies to the hat unless its data marks it nonConsumable.
        if (!(Texts.items[id].nonConsumable))
        {
            // The dark world counts as active by the IsInDW flag or by the DW animation. In that
            // case only the Normal, Weapon and Equip pockets are touched, so key items survive
            // use. Elsewhere the item is taken from lwItems whatever its type, one occurrence at
            // most.
            if (SaveFile.current.flags.Contains(SaveFile.Flags.IsInDW) || Player.entity?.animMod == Entity.AnimMods.DW)
            {
                switch (Texts.items[id].type)
                {
                    case Type.Normal:
                        SaveFile.current.dwItems.Remove(id);
                        break;
                    case Type.Weapon:
                        SaveFile.current.dwWeapon.Remove(id);
                        break;
                    case Type.Equip:
                        SaveFile.current.dwArmor.Remove(id);
                        break;
                }
            }
            else
            {
                SaveFile.current.lwItems.Remove(id);
            }
        }
    }
}
