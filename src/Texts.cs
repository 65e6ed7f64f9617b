/*
 * Loads and holds the game's localized text and the data tables tied to it. LoadText picks a
 * language folder and reads plain line lists from it. It then fills the dialogue, letter, enemy,
 * act, item, title and room-name tables, mostly by scanning '@Name' header lines followed by
 * 'key:value' lines. Act and item text is written onto SkillData and ItemText objects that the
 * static initializers already built with costs and rules. FindDiag resolves dialogue keys through
 * the current room, talks, then main text, and the clone helpers copy blocks before callers change
 * them. SetBattleMes builds enemy and group battle lines from BattleMes.txt by line index, so
 * LoadText has to run first.
 */
using Godot;
using System;
using System.Collections.Generic;
public class Texts
{
    public static string textFolder;
    /// <summary>
    /// Created on first use by LoadRoomNames and cleared on each reload, so it stays null until
    /// LoadText has run once.
    /// </summary>
    public static Dictionary<Room.IDs, string> roomNames;
    /// <summary>
    /// Opening BBCode tag for Godot's shake text effect, with level 6 and rate 7.
    /// </summary>
    public const string shakeTag="[shake level=6 rate=7]";
    /// <summary>
    /// Display names from the 'name' key of Enemies.txt. LoadEnemies clears it first, so a reload
    /// replaces entries rather than adding to them.
    /// </summary>
    public static Dictionary<Entity.IDs, string> enemyNames=new Dictionary<Entity.IDs, string>();
    /// <summary>
    /// One entry per line of Titles.txt, each holding the two halves around the first ':'. Lines
    /// without ':' leave a null entry at their index, so indexes stay equal to line numbers.
    /// </summary>
    public static string[][] titles;
    /// <summary>
    /// Lines of CommonText.txt in file order, looked up by index.
    /// </summary>
    public static string[] common;
    /// <summary>
    /// Filled by LoadLetters from Letters.txt, with no padding before the text.
    /// </summary>
    public static Dictionary<SaveFile.Letters, Texts.Letters> letters=new Dictionary<SaveFile.Letters, Texts.Letters>();
    /// <summary>
    /// Seven newlines that LoadLetters puts before each poster's text, so that text starts seven
    /// lines down.
    /// </summary>
    const string posterLine="\n\n\n\n\n\n\n";
    /// <summary>
    /// Filled from Posters.txt, keyed by entity rather than by letter id.
    /// </summary>
    public static Dictionary<Entity.IDs, Texts.Letters> posters=new Dictionary<Entity.IDs, Texts.Letters>();
    /// <summary>
    /// Rules and TP costs per act are built here. LoadActs later writes name, desc and menuDesc
    /// onto these same objects. For any act in Acts.txt that is not listed here, it adds a blank
    /// SkillData, so such an act has cost 0 and no limits. Entries here get no text unless Acts.txt
    /// names them.
    /// </summary>
    public static Dictionary<Acts.IDs, SkillData> skills=new Dictionary<Acts.IDs, SkillData>
    {
        {Acts.IDs.Description, new SkillData{exclude=new(1){Party.IDs.Clover}}},
        {Acts.IDs.ACT, new SkillData{instant=true}},
        {Acts.IDs.Check, new SkillData{instant=true,useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}, noIcons=true}},
        {Acts.IDs.Squeak, new SkillData{TP=40,needFlags=new(){SaveFile.Flags.ApprehendTutorial},limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        {Acts.IDs.Reload, new SkillData{TP=25}},
        {Acts.IDs.Cool, new SkillData{useOnParty=true,TP=32}},
        {Acts.IDs.Avoid, new SkillData{skipSelection=true}},
        {Acts.IDs.BatCap, new SkillData{TP=45}},
        {Acts.IDs.Heal_MK, new SkillData{skipSelection=true,TP=45}},
        {Acts.IDs.Repel_Prayer, new SkillData{TP=32,needEquip=new(){Items.IDs.FoxNecklace,Items.IDs.FoxStaff}}},
        {Acts.IDs.Dispel, new SkillData{TP=35,skipSelection=true,needEquip=new(){Items.IDs.TrueBat,Items.IDs.BaseballCap}}},
        {Acts.IDs.Mace, new SkillData{TP=50}},
        {Acts.IDs.Rend, new SkillData{TP=25}},
        {Acts.IDs.Snack, new SkillData{TP=15}},
        {Acts.IDs.Greed, new SkillData{noIcons=true,neededMembers=new(){Party.IDs.Kanako}}},
        {Acts.IDs.Repair, new SkillData{spAction=true,neededMembers=new(){Party.IDs.Kanako},limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        {Acts.IDs.Coerce, new SkillData{spAction=true,neededMembers=new(){Party.IDs.Axis},limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        {Acts.IDs.Explosion, new SkillData{skipSelection=true,TP=45,needFlags=new(){SaveFile.Flags.AxisFireMove}}},
        {Acts.IDs.LaserJuice, new SkillData{skipSelection=true,TP=35,needFlags=new(){SaveFile.Flags.AxisBoostMove}}},
        {Acts.IDs.Heal_SP, new SkillData{TP=40,skipSelection=true,needFlags=new(){SaveFile.Flags.AxisHealMove }}},
        {Acts.IDs.Bomb, new SkillData{TP=20,needFlags=new(){SaveFile.Flags.AxisBombMove}}},
        {Acts.IDs.Tightrope, new SkillData{useTurns=new(){Party.IDs.Kanako},neededMembers=new(){Party.IDs.Kanako},TP=20}},
        {Acts.IDs.Scramble, new SkillData{useTurns=new(){Party.IDs.Kanako},neededMembers=new(){Party.IDs.Kanako}}},
        {Acts.IDs.Defend, new SkillData{noIcons=true,neededMembers=new(){Party.IDs.Kanako}}},
        {Acts.IDs.Yak, new SkillData{useTurns=new(){Party.IDs.Kanako},neededMembers=new(){Party.IDs.Kanako}}},
        {Acts.IDs.Cover, new SkillData{useTurns=new(){Party.IDs.Axis},neededMembers=new(){Party.IDs.Axis}}},
        {Acts.IDs.Checkup, new SkillData{useTurns=new(){Party.IDs.Kanako},neededMembers=new(){Party.IDs.Kanako}}},
        {Acts.IDs.Agitate, new SkillData{useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}}},
        {Acts.IDs.Buzz, new SkillData{useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}}},
        {Acts.IDs.EntrustTP, new SkillData{useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}}},
        {Acts.IDs.Compose, new SkillData{useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}}},
        {Acts.IDs.Suspend, new SkillData{useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}}},
        {Acts.IDs.Boo, new SkillData{useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}}},
        {Acts.IDs.Stascape, new SkillData{useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}}},
        {Acts.IDs.Distract, new SkillData{useTurns=new(){Party.IDs.Kanako},neededMembers=new(){Party.IDs.Kanako},TP=50}},
        {Acts.IDs.Reason, new SkillData{neededMembers=new(){Party.IDs.ALL},useTurns=new(){Party.IDs.ALL},limitInternal=new(){new("Reason")}}},
        {Acts.IDs.Eat, new SkillData{neededMembers=new(){Party.IDs.ALL},useTurns=new(){Party.IDs.ALL},TP=40}},
        {Acts.IDs.ShockCycle, new SkillData{TP=50}},
        {Acts.IDs.Grapple, new SkillData{limitInternal=new(){new("Grasp")}}},
        {Acts.IDs.DistractGrasp, new SkillData{limitInternal=new(){new("Struggle")}}},
        {Acts.IDs.GraspBreak, new SkillData{needInternal=new(){new("Struggle")}}},
        {Acts.IDs.Digest, new SkillData{needInternal=new(){new("Grasp")}, TP=50}},
        {Acts.IDs.Chase, new SkillData{TP=35}},
        {Acts.IDs.Chomp, new SkillData{TP=20}},
        {Acts.IDs.SpectreTune, new SkillData{neededMembers=new(){Party.IDs.ALL},useTurns=new(){Party.IDs.ALL}, TP=50, always=true}},
        {Acts.IDs.BoilHot, new SkillData{neededMembers=new(){Party.IDs.ALL},useTurns=new(){Party.IDs.ALL}, TP=70, always=true}},
        {Acts.IDs.Wait_Normal, new SkillData{neededMembers=new(){Party.IDs.ALL},useTurns=new(){Party.IDs.ALL}}},
        {Acts.IDs.DigNail, new SkillData{TP=70}},
        {Acts.IDs.Ambush, new SkillData{spAction=true, neededMembers=new(){Party.IDs.June},limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        {Acts.IDs.Dark, new SkillData{instant=true}},
        {Acts.IDs.Shackle_Hex, new SkillData{spAction=true,neededMembers=new(1){Party.IDs.Gizmo},limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        {Acts.IDs.Sap, new SkillData{neededMembers=new(){Party.IDs.ALL},useTurns=new(){Party.IDs.ALL}}},
        {Acts.IDs.Caw, new SkillData{useTurns=new(){Party.IDs.ALL},neededMembers=new(){Party.IDs.ALL}}},
        {Acts.IDs.Submit, new SkillData{limitInternal=new(){BattleDR.stunned}}},
        // The party's own ACT in the Magic menu, under the names Party and PartyHUD use; like Repair,
        // Coerce, Ambush and Shackle_Hex, DoSpells turns each into the act its target answers to.
        {Acts.IDs.KAction, new SkillData{spAction=true,limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        {Acts.IDs.AAction, new SkillData{spAction=true,limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        {Acts.IDs.JAction, new SkillData{spAction=true,limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        {Acts.IDs.GAction, new SkillData{spAction=true,limitFlags=new(){SaveFile.Flags.MercyLocked}}},
        // The party's spells: whom each one's routine works on, and a TP cost.
        {Acts.IDs.HealBell, new SkillData{useOnParty=true,TP=32}},
        {Acts.IDs.ShieldBarrier, new SkillData{skipSelection=true,TP=40}},
        {Acts.IDs.Foxfire, new SkillData{TP=25}},
        {Acts.IDs.ExecutionerBlow, new SkillData{onlyOnExecutable=true,TP=50}},
        {Acts.IDs.Homerun, new SkillData{skipSelection=true,TP=45}},
        {Acts.IDs.HeatWave, new SkillData{skipSelection=true,TP=50}},
        {Acts.IDs.HealShower, new SkillData{skipSelection=true,useOnParty=true,TP=60}},
        {Acts.IDs.AxisAtkUP, new SkillData{skipSelection=true,useOnParty=true,TP=35}},
        {Acts.IDs.UnnerveGas, new SkillData{TP=30}},
        {Acts.IDs.AxisSiren, new SkillData{skipSelection=true,useOnParty=true,TP=20}},
    };
    /// <summary>
    /// Check text per enemy: the 'check' value of Enemies.txt, with '\n' escapes turned into
    /// newlines, then split on ';'.
    /// </summary>
    public static Dictionary<Entity.IDs, string[]> checks=new Dictionary<Entity.IDs, string[]>();
    /// <summary>
    /// Prison text per enemy, built from the 'prison' key the same way as checks.
    /// </summary>
    public static Dictionary<Entity.IDs, string[]> prisonDesc=new Dictionary<Entity.IDs, string[]>();
    /// <summary>
    /// Rules, stats and dialogue keys per item are built here. LoadItems adds the displayed names
    /// and descriptions onto these objects and creates a blank ItemText for listed items that are
    /// missing below. Where lwEquiv or dwEquiv is not set, it stays Items.IDs.None.
    /// </summary>
    public static Dictionary<Items.IDs, ItemText> items=new Dictionary<Items.IDs, ItemText>
    {
        {Items.IDs.Hat,new ItemText(){descriptionLW = "HAT_DESC",useDiag = "EquipHat",removeDiag = "RemoveHat",nonConsumable =true}},
        //banshee junk
        {Items.IDs.BallOfJunk,new ItemText(){descriptionLW = "BALLJUNKDESC",useDiag = "BallJunkUse",tossEvent = "BallJunkToss",nonConsumable =true}},
        {Items.IDs.KanakoPhone,new ItemText(){descriptionLW="PHONE_DESC",callEvent="PhoneEvent",instantUse=true,nonConsumable=true}},
        {Items.IDs.KetsuNecklace,new ItemText(){descriptionLW="KETSU_NECKLACE",useDiag="KetsuNecklaceUse",nonConsumable=true, dwEquiv=Items.IDs.FoxNecklace} },
        {Items.IDs.RedLetter,new ItemText(){descriptionLW="REDLETTERDESC",useDiag="RedLetterUse",nonConsumable=true,tossEvent="GenericToss"} },
        {Items.IDs.Pebble,new ItemText(){descriptionLW="PebbleDesc",useDiag="PebbleUse",nonConsumable=true,tossEvent="GenericToss",dwEquiv=Items.IDs.UselessRock,lwEquiv=Items.IDs.UselessRock, sellPrice=1, cantUse=true,convert=true}},
        {Items.IDs.CopperCoil,new ItemText(){descriptionLW="CopperCoilDesc",useDiag="CopperCoilUse",nonConsumable=true,tossEvent="GenericToss",dwEquiv=Items.IDs.CopperCoil,lwEquiv=Items.IDs.CopperCoil, cantUse=true,convert=true,type=Items.Type.Key}},
        {Items.IDs.Firecracker,new ItemText(){descriptionLW="FirecrackerDesc",useDiag="FirecrackerUse",nonConsumable=true,tossEvent="GenericToss"}},
        {Items.IDs.VideoTape,new ItemText(){descriptionLW="TapeDesc",useDiag="TapeUse",nonConsumable=true,tossEvent="GenericToss"}},

        {Items.IDs.OldWrench,new ItemText(){heal=-2,sellPrice=35}},
        {Items.IDs.BrickCandy,new ItemText(){heal=30,sellPrice=15}},
        {Items.IDs.BloomingFrostJuice,new ItemText(){healVariant=[10,7,100,15,10,20],sellPrice=25,speedUp=true,tp=20}},

        {Items.IDs.RedScarf,new ItemText(){type=Items.Type.Equip,sellPrice=50, def=2, healOverTime=2}},
        {Items.IDs.Trenchcoat,new ItemText(){type=Items.Type.Equip,sellPrice=47, def=3,iframes=10}},
        {Items.IDs.WorkHat,new ItemText(){type=Items.Type.Equip,sellPrice=35, def=3}},
        {Items.IDs.MetalKey,new ItemText(){type=Items.Type.Equip,sellPrice=150}},
        {Items.IDs.GoSword,new ItemText(){type=Items.Type.Weapon,sellPrice=150,atk=5, partyOnly=Party.IDs.Clover, tags=new(1){BattleDR.pierceTag} }},
        {Items.IDs.FoamShield,new ItemText(){type=Items.Type.Equip,sellPrice=150,def=4, tags=new(1){ BattleDR.endureTag} }},
        {Items.IDs.KetsukaneHeirloom,new ItemText(){descriptionLW="KETSU_NECKLACE",useDiag="KetsuNecklaceUse",nonConsumable=true,type=Items.Type.Equip,sellPrice=100,def=4,magic=3,lwEquiv=Items.IDs.KetsukaneHeirloom, convert=true}},
        {Items.IDs.IlluminatingLance,new ItemText(){type=Items.Type.Weapon,sellPrice=150,partyOnly=Party.IDs.Kanako,atk=6,magic=3,lwEquiv=Items.IDs.KetsukaneHeirloom, convert=true}},
        {Items.IDs.Trident,new ItemText(){type=Items.Type.Weapon,sellPrice=150,partyOnly=Party.IDs.Kanako,atk=9, magic=0 }},
        {Items.IDs.RoyalKnife,new ItemText(){type=Items.Type.Weapon,sellPrice=30,partyOnly=Party.IDs.Axis}},
        {Items.IDs.BrokenCD,new ItemText(){type=Items.Type.Equip,sellPrice=80,maxHP=50,def=-10}},
        {Items.IDs.PistonSpoon,new ItemText(){type=Items.Type.Weapon,sellPrice=45,atk=6,partyOnly=Party.IDs.Axis}},
        {Items.IDs.ElectricToothbrush,new ItemText(){type=Items.Type.Weapon,sellPrice=50,atk=5,magic=3,partyOnly=Party.IDs.Axis}},
        {Items.IDs.PowerStapler,new ItemText(){type=Items.Type.Weapon,sellPrice=100,def=10,atk=-5,partyOnly=Party.IDs.Axis}},
        {Items.IDs.PurpleScarf,new ItemText(){def=2,type=Items.Type.Equip,sellPrice=20}},
        {Items.IDs.PurpleCardigan,new ItemText(){def=5,type=Items.Type.Equip,sellPrice=70, refuse=new Party.IDs[]{Party.IDs.Steph} }},
        {Items.IDs.GaleKippah,new ItemText(){def=4, type=Items.Type.Equip,sellPrice=70, grazeSize=1}},
        {Items.IDs.GaleScarf,new ItemText(){def=3, type=Items.Type.Equip,sellPrice=150}},
        {Items.IDs.PumpkinJuice,new ItemText(){def=3, healOverTime=1, type=Items.Type.Equip,sellPrice=45}},
        {Items.IDs.SoccerBall,new ItemText(){def=4,type=Items.Type.Equip,sellPrice=150}},
        {Items.IDs.BeautyTreatment,new ItemText(){tp=32,cantUse=true,sellPrice=32,instantUse=true}},
        {Items.IDs.RefreshingTreatment,new ItemText(){tp=50,cantUse=true,sellPrice=50,instantUse=true}},
        {Items.IDs.EnlighteningTreatment,new ItemText(){tp=100,cantUse=true,sellPrice=100,instantUse=true}},
        {Items.IDs.SausageNCast,new ItemText(){heal=40,sellPrice=2} },
        {Items.IDs.WeeBurger,new ItemText(){healVariant=[100,20,50,10,10,15],sellPrice=10} },
        {Items.IDs.ThousandOJs,new ItemText(){healVariant=[80,40,60,50,70,60],sellPrice=25} },
        {Items.IDs.HealingBook,new ItemText(){partyOnly=Party.IDs.Kanako,type=Items.Type.Weapon,sellPrice=30}},
        {Items.IDs.BullyWhip,new ItemText(){partyOnly=Party.IDs.Clover,type=Items.Type.Weapon,sellPrice=30}},
        {Items.IDs.TalkingPencil,new ItemText(){atk=7,partyOnly=Party.IDs.Clover,type=Items.Type.Weapon,sellPrice=60}},
        {Items.IDs.Gunblade,new ItemText(){type=Items.Type.Weapon,sellPrice=300,partyOnly=Party.IDs.Clover, atk=40}},
        {Items.IDs.WantedPoster,new ItemText(){callEvent="WantedPoster",nonConsumable=true, instantUse=true}},
        {Items.IDs.DanielLetter,new ItemText(){callEvent="ItemOpenLetter",nonConsumable=true, instantUse=true}},
        {Items.IDs.PhoenixLetter,new ItemText(){callEvent="ItemOpenLetter",nonConsumable=true, instantUse=true}},
        {Items.IDs.BloomingLetterShin,new ItemText(){callEvent="ItemOpenLetter",nonConsumable=true, instantUse=true}},
        {Items.IDs.BloomingLetterTherapist,new ItemText(){callEvent="ItemOpenLetter",nonConsumable=true, instantUse=true}},
        {Items.IDs.RosesAreBlue,new ItemText(){callEvent="ItemOpenLetter",nonConsumable=true, instantUse=true}},
        {Items.IDs.Sword,new ItemText(){atk=4,partyOnly=Party.IDs.Clover,type=Items.Type.Weapon,sellPrice=27}},
        {Items.IDs.TerrierBlade,new ItemText(){atk=4,partyOnly=Party.IDs.Kanako,type=Items.Type.Weapon,sellPrice=30}},
        {Items.IDs.KingFeast,new ItemText(){descriptionLW="LunchDesc",dwEquiv=Items.IDs.KingFeast,tossEvent="GenericToss",useDiag="EatLunch",convert=true}},
        {Items.IDs.HomemadeLunch,new ItemText(){descriptionLW="LunchDesc",tossEvent="GenericToss",useDiag="EatLunch",sellPrice=150,heal=50150,skipSelection=true,lwEquiv=Items.IDs.HomemadeLunch,convert=true}},
        {Items.IDs.CornChowder,new ItemText(){descriptionLW="ChowderCheck",tossEvent="GenericToss",useDiag="ChowderEat",sellPrice=250,heal=50100,tp=50,skipSelection=true,lwEquiv=Items.IDs.CornChowder,convert=true}},
        {Items.IDs.WhoopsieDaisies,new ItemText(){sellPrice=50,heal=50050,skipSelection=true}},
        {Items.IDs.Icecream,new ItemText(){sellPrice=40,heal=50030,skipSelection=true}},
        {Items.IDs.DarkKatana,new ItemText(){partyOnly=Party.IDs.Kanako,type=Items.Type.Weapon,sellPrice=200,atk=25,magic=-4}},
        {Items.IDs.VacuumSword,new ItemText(){partyOnly=Party.IDs.Kanako,type=Items.Type.Weapon,sellPrice=300,atk=15}},
        {Items.IDs.ScalpelSword,new ItemText(){partyOnly=Party.IDs.Clover,type=Items.Type.Weapon,sellPrice=200,atk=15, tags=new(1){"DarkUP" }}},
        
        {Items.IDs.BrokenFlashlight,new ItemText(){descriptionLW="FlashlightDesc",dwEquiv=Items.IDs.Flashbang,tossEvent="GenericToss",useDiag="FlashlightUse",nonConsumable=true, convert=true}},
        {Items.IDs.MetalPipe,new ItemText(){descriptionLW="MetalPipeDesc",dwEquiv=Items.IDs.MetalKanabo,tossEvent="GenericToss", useDiag="MetalPipeUse", nonConsumable=true, convert=true}},
        {Items.IDs.Motherboard,new ItemText(){descriptionLW="MotherboardDesc",tossEvent="GenericToss",useDiag="MotherboardUse",nonConsumable=true}},
        {Items.IDs.HandMirror,new ItemText(){descriptionLW="HandMirrorDesc",tossEvent=null,useDiag="HandMirrorUse",nonConsumable=true}},
        {Items.IDs.EnergyDrink,new ItemText(){descriptionLW="SodaDesc",tossEvent=null,useDiag="@SodaDrink"}},
        {Items.IDs.Chowder,new ItemText(){descriptionLW="ChowderCheck",tossEvent="GenericToss",useDiag="ChowderEat",dwEquiv=Items.IDs.CornBuffet,convert=true}},
        //keys
        {Items.IDs.RedCard,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.BlueCard,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.SavePoint,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.RedRibbon,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.Laptop,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.CornKeyDark,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.CornKeyLight,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.CornKeySilver,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.Syringe,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.SilverKey,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.HolyEmpowerment,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.GreenCard,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.GoldKey,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.Firebomb,new ItemText(){cantUse=true,convert=true, lwEquiv=Items.IDs.Firecracker,type=Items.Type.Key}},
        {Items.IDs.BrokenPhone,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.EnigmaticMemo,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.StrangeNote,new ItemText(){cantUse=true, type=Items.Type.Key}},
        {Items.IDs.Lasso,new ItemText(){cantUse=true, type=Items.Type.Key}},
    };
    //battle
    public const string portraitSpace="\t\t\t\t\t\t";
    /// <summary>
    /// Lines for enemy groups. The keys are arrays, which a Dictionary compares by reference, so
    /// TryGetValue with a newly built array never matches. Lookups must compare contents, and two
    /// keys with equal contents can both be added.
    /// </summary>
    public static Dictionary<Entity.IDs[], BattleMes[]> battleMes=new();
    /// <summary>
    /// Lines per single enemy type, rebuilt by SetBattleMes.
    /// </summary>
    public static Dictionary<Entity.IDs, BattleMes[]> enemyMes=new();
    /// <summary>
    /// Raw lines of BattleNarration.txt, kept with any escapes exactly as written.
    /// </summary>
    public static string[] battleNarration;
    /// <summary>
    /// Raw lines of BattleMes.txt. GetEnemyMes reads them by index and turns their escapes into
    /// real characters.
    /// </summary>
    public static string[] enemyNarration;
    //dialogues
    public static Dictionary<string, TextBlock[]> mainDiag = new();
    /// <summary>
    /// Dialogue from Talks.txt. FindDiag searches it after the room's own dialogue and before
    /// mainDiag.
    /// </summary>
    public static Dictionary<string, TextBlock[]> talks = new();
    /// <summary>
    /// Resolves a key in order: the current room's dialogue, then talks, then mainDiag. A room
    /// entry therefore shadows a global one with the same key. The result is the stored array
    /// itself, not a copy. A missing key still yields one red 'Missing text' block rather than null
    /// or an exception.
    /// </summary>
    public static TextBlock[] FindDiag(in string key)
    {
        // Recorded before the lookup, so it holds the key even when the text turns out to be
        // missing.
        TextSystem.instance.currentMes = key;
        // When Room.current is null, only the two global tables are searched.
        if(Room.current!=null && Room.current.dialogue.TryGetValue(key, out TextBlock[] room))
        {
            return room;
        }
        if (talks.TryGetValue(key, out TextBlock[] talker))
        {
            return talker;
        }
        if (mainDiag.TryGetValue(key, out TextBlock[] main))
        {
            return main;
        }
        // Built fresh on each call; for example, key Intro_1 gives the text '[color=red]Missing
        // text: Intro_1'.
        return new TextBlock[] { new TextBlock() { text="[color=red]Missing text: "+key}};
    }
    /// <summary>
    /// Copies each block of a key so callers can change fields without touching the stored
    /// dialogue. Clone is MemberwiseClone, a shallow copy, so lists and arrays such as mini, anims
    /// or addItem stay shared with the original. Replace those rather than editing them in place.
    /// </summary>
    public static TextBlock[] GetDiagClone(in string key)
    {
        List<TextBlock> clones=new();
        TextBlock[] blocks = FindDiag(key);
        for (int i = 0; i < blocks.Length; i++)
        {
            clones.Add((TextBlock)blocks[i].Clone());
        }
        return clones.ToArray();
    }
    /// <summary>
    /// A copy of the key's first block whose text is cut at each '|' into tags, so a caller can
    /// swap single parts before showing it.
    /// </summary>
    public static TextBlock GetTextClone(string key)
    {
        // Only the first block is used, and like any MemberwiseClone this copy shares its lists
        // with the stored block.
        TextBlock block = (TextBlock)FindDiag(key)[0].Clone();
        // Null text gives an empty tags array. 'a|b' gives ['a', 'b'], and text with no '|' gives
        // a single tag holding the whole text.
        block.tags = block.text?.Split('|') ?? [];
        return block;
    }
    /// <summary>
    /// Indexes into Main.keys, named as the intro's mock battle menu reads them.
    /// </summary>
    public enum Controls
    {
        /// <summary>
        /// Values run from 0 to 5 in declaration order, so reordering these changes which entry of
        /// Main.keys each one reads.
        /// </summary>
        UpArrow_2,
        DownArrow_2,
        LeftArrow_2,
        RightArrow_2,
        Confirm_2,
        ExitMenu
    }
    /// <summary>
    /// One box of dialogue together with its settings for sound, portrait, prompts, flags and
    /// events. TextSystem.LoadText fills mainDiag and talks with arrays of these.
    /// </summary>
    public class TextBlock : ICloneable
    {
        public string text;
        public List<TextSystem.MiniText> mini=new();
        public string bleep;
        public string soundStart;
        public string soundEnd;
        public string getTalker;
        public string commonEvent;
        public StringName portrait;
        public StringName[] redirects;
        public object[] callEvent;
        public string[] prompts;
        /// <summary>
        /// These three defaults differ from zero (delay 1, inputNumber and kprompt -1), as does
        /// talkAnim below, so a block built in code carries them unless they are set.
        /// </summary>
        public int delay=1;
        public int inputNumber=-1;
        public int kprompt=-1;
        public StringName talkAnim=(StringName)"Talk";
        /// <summary>
        /// These lists start empty rather than null, so code can add to them on any block. The
        /// arrays and Godot collections around them start as null.
        /// </summary>
        public List<object[]> redirectOnFlag = new();
        public List<object[]> addItem = new();
        public string[] redirectOnMapFlag;
        public List<StringName> setMapFlag = new();
        public List<string[]> turnChar=new();
        public List<object[]> anims=new();
        public List<int[]> setValue=new();
        public string[] kreplacers;
        public StringName next;
        /// <summary>
        /// Godot collections of save flags, all null unless the block sets them.
        /// </summary>
        public Godot.Collections.Array<SaveFile.Flags> nextFlags;
        public Godot.Collections.Array<SaveFile.Flags> nextLimitFlags;
        public Godot.Collections.Array<SaveFile.Flags> setFlags;
        public Godot.Collections.Array<SaveFile.Flags> promptReq;
        public Godot.Collections.Array<SaveFile.Flags> promptLimit;
        public TextBlock[] small;
        public int[] replacers;
        public int[] camShake;
        public byte signal;
        public int soulType=-1;
        public int changeHP;
        public bool keepTextOnPrompt;
        public bool callSave;
        public bool heal;
        public bool instEnd;
        public bool top;
        public bool instant;
        public bool hide;
        public bool waitSound;
        public bool noBG;
        public bool showMoney;
        public Entity talking;
        public StringName endAnim;
        /// <summary>
        /// Parts of the text set by GetTextClone; when present they are joined in place of text.
        /// </summary>
        public string[] tags;
        /// <summary>
        /// True while this block is the one on screen.
        /// </summary>
        public bool open => TextSystem.instance.Visible && TextSystem.current.Count > 0 && TextSystem.current[0] == this;
        /// <summary>
        /// Shallow copy; every list, array and Entity reference stays shared with the source block.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        /// <summary>
        /// Shows this block alone, in the top or the bottom box.
        /// </summary>
        public void Open(bool top)
        {
            // This is written to the block itself, so calling Open on a stored block from FindDiag
            // keeps the setting for every later use of that key. Calling it on a clone avoids
            // that.
            this.top = top;
            // SingleText receives a one-element array holding only this block.
            TextSystem.SingleText([this]);
        }
    }
    //BattleMess
    public class BattleMes : ICloneable
    {
        /// <summary>
        /// One candidate line of battle text and the conditions attached to it. CanDo reads only
        /// cant and the three turn fields; it does not read the HP, mercy, flag, group, count or
        /// overheat fields.
        /// </summary>
        public string text;
        public string portrait;
        public bool resetCount;
        public bool addCount;
        public bool cant;
        public bool special;
        /// <summary>
        /// A value of -1 switches each of these turn fields off in CanDo.
        /// </summary>
        public int reqTurn=-1;
        public int everyXTurns=-1;
        public int atMesCount=-1;
        public int onlyTurn=-1;
        public int weight=1;
        public int reqEnemyAmt=1;
        /// <summary>
        /// Both default to -1. The shown entries use 0.5 for hpCheck and 70 or 100 for mercyCheck.
        /// </summary>
        public float hpCheck=-1;
        public float mercyCheck=-1;
        public Godot.Collections.Array<StringName> internalReq;
        public Godot.Collections.Array<StringName> internalLimit;
        public Godot.Collections.Array<StringName> flagReq;
        public Godot.Collections.Array<StringName> flagLimit;
        public Godot.Collections.Array<StringName> battleFlagReq;
        public Godot.Collections.Array<StringName> battleFlagLimit;
        /// <summary>
        /// Nullable, so the default is no id rather than the enum's zero value.
        /// </summary>
        public Entity.IDs? idToCheck;
        public Entity.IDs[] needGroup;
        public float[] overheat;
        /// <summary>
        /// Returns false whenever cant is set. When BattleDR.current is set, it allows the line
        /// without checking turns. Otherwise, in a BattleUT battle, every turn field not set to -1
        /// must pass. With neither battle current, the line is allowed.
        /// </summary>
        public bool CanDo()
        {
            if (cant)
            {
                return false;
            }
            // Returns before any turn check, so reqTurn, everyXTurns and onlyTurn have no effect
            // while BattleDR.current is set.
            if(BattleDR.current != null)
            {
                return true;
            }
            if (BattleUT.current != null)
            {
                // With reqTurn 5, the line passes on turn 5 and on every later turn.
                if (reqTurn != -1 && BattleUT.current.turns < reqTurn)
                {
                    return false;
                }
                // With everyXTurns 3, the line passes on turns 0, 3, 6 and so on. A value of 0
                // throws DivideByZeroException here, so only -1 or a nonzero count is valid.
                if(this.everyXTurns!=-1 && BattleUT.current.turns%this.everyXTurns!=0)
                {
                    return false;
                }
                // With onlyTurn 1, the line passes on turn 1 alone. Combining it with a reqTurn
                // above 1 means no turn passes both checks.
                if (this.onlyTurn != -1 && BattleUT.current.turns != this.onlyTurn)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Shallow copy; the Godot arrays, needGroup and overheat stay shared with the source.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
    /// <summary>
    /// Item data combining two sources. The mechanics come from the items initializer. LoadItems
    /// adds text from Items.txt: the name, shop and description strings, and the two six-row party
    /// dialogue tables.
    /// </summary>
    public class ItemText
    {
        public string name;
        public string descriptionLW;
        public string descriptionDW;
        public string useDiag;
        public string removeDiag;
        public string shortDesc;
        public string tossEvent;
        public string equipEffect;
        public string callEvent;
        public string customEffect;
        public string shopDesc;
        public string lwEquip;
        public string shopName;
        public int atk;
        public int def;
        public int heal;
        public int sellPrice;
        public int tp;
        public int healOverTime;
        public int magic;
        public int iframes;
        public int grazeSize;
        public int maxHP;
        public SaveFile.Flags? flag;
        /// <summary>
        /// Six rows each, read from the lines right after a 'party' or 'partyalt' key, with each
        /// row split on '|'.
        /// </summary>
        public string[][] partyDiag;
        public string[][] partyDiagAlt;
        /// <summary>
        /// A null partyOnly names no single member. refuse holds its members as an array.
        /// </summary>
        public Party.IDs? partyOnly;
        public Party.IDs[] refuse;
        public bool cantUse;
        public bool nonConsumable;
        public bool instantUse;
        public bool useOnEnemy;
        public bool skipSelection;
        public bool convert;
        public bool speedUp;
        public Items.Type type;
        public int[] healVariant;
        public List<StringName> tags;
        /// <summary>
        /// Items.IDs.None wherever no counterpart is set.
        /// </summary>
        public Items.IDs lwEquiv=Items.IDs.None;
        public Items.IDs dwEquiv=Items.IDs.None;
    }
    /// <summary>
    /// Per-act settings. The skills initializer sets costs and rules, and LoadActs fills name, desc
    /// and menuDesc from Acts.txt.
    /// </summary>
    public class SkillData
    {
        public string name;
        public string desc;
        public string menuDesc;
        /// <summary>
        /// Defaults to 0 for acts without a cost, including every act that LoadActs creates.
        /// </summary>
        public int TP;
        public bool useOnParty;
        public bool skipSelection;
        public bool spAction;
        public bool onlyOnExecutable;
        public bool instant;
        public bool noIcons;
        public bool always;
        /// <summary>
        /// These lists stay null unless the initializer sets them. The entries use Party.IDs.ALL as
        /// well as single members.
        /// </summary>
        public List<Party.IDs> neededMembers;
        public List<Party.IDs> useTurns;
        public List<Party.IDs> exclude;
        public Godot.Collections.Array<SaveFile.Flags> needFlags;
        public Godot.Collections.Array<SaveFile.Flags> limitFlags;
        public List<Items.IDs> needEquip;
        public Godot.Collections.Array<StringName> needInternal;
        public Godot.Collections.Array<StringName> limitInternal;
    }
    /// <summary>
    /// Returns line id of BattleMes.txt, counted from 0, with the two-character escapes '\t' and
    /// '\n' replaced by a tab and a newline. An id past the last line throws
    /// IndexOutOfRangeException. enemyNarration is null until LoadText has run.
    /// </summary>
    public static string GetEnemyMes(in int id)
    {
        return enemyNarration[id].Replace("\\t", "\t").Replace("\\n", "\n");
    }

    /// <summary>
    /// Content of one letter or poster. LoadLetters fills text, name, the four flags, backColor and
    /// sound.
    /// </summary>
    public class Letters
    {
        public string text;
        public string name;
        public Sprites[] sprites;
        /// <summary>
        /// Field initializers run for every new instance, so each Letters loads this default sound
        /// and background when it is constructed. A 'sound' key then replaces the sound.
        /// </summary>
        public AudioStream sound = GD.Load<AudioStream>("res://Audio/Sounds/snd_mail_jingle.wav");
        public float soundVol=0.5f;
        public Texture2D back = GD.Load<Texture2D>("res://Sprites/Menus/Letters/bg1.png");
        public Color backColor=Main.colorWhite;
        /// <summary>
        /// Every flag defaults to Flags.None and keeps that value when a flag key's value does not
        /// parse.
        /// </summary>
        public SaveFile.Flags needFlag=SaveFile.Flags.None;
        public SaveFile.Flags missFlag = SaveFile.Flags.None;
        public SaveFile.Flags captureFlag = SaveFile.Flags.None;
        public SaveFile.Flags deadFlag = SaveFile.Flags.None;
        /// <summary>
        /// A texture with its position and scale. LoadLetters never fills sprites.
        /// </summary>
        public struct Sprites
        {
            public Texture2D tex;
            public Vector2 pos;
            public Vector2 scale;
        }
    }
    public static void LoadText()
    {
        if (FileAccess.FileExists("user://Text/Text_"+Settings.file.lang+"/LangInfo.txt"))
        {
            textFolder = "user://Text/Text_"+Settings.file.lang+"/";
        }else if(Settings.file.lang!="EnUS")
        {
            Settings.file.lang="EnUS";
            textFolder = "res://Data/Text_" + Settings.file.lang + "/";
        }
        else
        {
            textFolder = "res://Data/Text_" + Settings.file.lang + "/";
        }
        // GetAsText(true) drops carriage returns, so files saved with CRLF endings still split
        // into clean lines on '\n'. A trailing newline leaves an empty last entry.
        common = FileAccess.Open(textFolder+"CommonText.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
        battleNarration = FileAccess.Open(textFolder+"BattleNarration.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
        enemyNarration = FileAccess.Open(textFolder + "BattleMes.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');

        string file;
        file = "Main.txt";
        // TextSystem.LoadText fills mainDiag and talks. LoadLetters fills posters and letters, and
        // only the posters get posterLine before each text.
        TextSystem.LoadText(in file, ref mainDiag);
        file = "Talks.txt";
        TextSystem.LoadText(in file, ref talks);
        file = "Posters.txt";
        LoadLetters(in file, ref posters,posterLine);
        file = "Letters.txt";
        LoadLetters(in file, ref letters);
        // LoadEnemies loads BattleDR data itself before reading Enemies.txt. LoadActs and
        // LoadItems write onto the skills and items objects built when the class was loaded, not
        // onto fresh tables.
        LoadEnemies();
        LoadActs();
        LoadItems();
        LoadTitles();
        LoadRoomNames();
        Party.UpdateNames();
    }
    /// <summary>
    /// Reads 'Id;Name' lines into roomNames. Id matches a Room.IDs name case-insensitively, and
    /// Enum.TryParse also accepts a plain number. Lines that don't parse, including blank ones, are
    /// skipped. A parsed line without ';' throws at parts[1], and a repeated id throws from Add.
    /// Only the first two parts are kept, so 'Hall;Main;x' stores 'Main'.
    /// </summary>
    static void LoadRoomNames()
    {
        if(roomNames == null)
        {
            roomNames = new();
        }
        roomNames.Clear();
        string[] lines = FileAccess.Open(textFolder + "RoomNames.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
        foreach (var line in lines)
        {
            string[] parts=line.Split(';');
            if(Enum.TryParse<Room.IDs>(parts[0], true, out Room.IDs id))
            {
                roomNames.Add(id, parts[1]);
            }
        }
    }
    /// <summary>
    /// Replaces the whole titles array on each call instead of clearing the old one.
    /// </summary>
    static void LoadTitles()
    {
        string[] lines = FileAccess.Open(textFolder+"Titles.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
        // Sized to the line count so each title keeps the index of its line.
        titles=new string[lines.Length][];
        for (int i = 0; i < titles.Length; i++)
        {
            // Splits at the first ':' only, so 'A:B:C' stores ['A', 'B:C'].
            string[] title= lines[i].Split(':',2);
            if(title.Length >= 2){titles[i]=title;}
        }

    }
    static void LoadItems()
    {
        string[] lines = FileAccess.Open(textFolder + "Items.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
        for (int y = 0; y < lines.Length; y++)
        {
            string line=lines[y];
            if (line.Length > 0 && line[0] == '@')
            {
                line=line.Remove(0, 1);
                if (Enum.TryParse<Items.IDs>(line, true, out Items.IDs id))
                {
                    if (!items.ContainsKey(id))
                    {
                        items.Add(id, new ItemText());
                    }
                    for (int i = y+1; i < lines.Length; i++)
                    {
                        string entry = lines[i];
                        // A line shorter than two characters, such as an empty one, ends this
                        // item's block.
                        if(entry.Length<2){break;}
                        // Lines starting with '|' are passed over. The scan still visits the six
                        // rows that a 'party' key reads, and treats any of them that don't start
                        // with '|' as ordinary key lines.
                        if (entry[0] == '|')
                        {
                            continue;
                        }
                        {
                            // Splits at the first ':' only, so values may contain colons. Only a
                            // matched key reads pair[1], so a known key written without ':'
                            // throws, while unknown keys are ignored.
                            string[] pair = entry.Split(':',2);
                            switch (pair[0].ToLower())
                            {
                                case "name":
                                    {
                                        // For every text key here, literal '\n' escapes in the
                                        // file become newlines.
                                        items[id].name = pair[1].Replace("\\n", "\n");
                                        break;
                                    }
                                case "shopdesc":
                                    {
                                        items[id].shopDesc = pair[1].Replace("\\n", "\n");
                                        break;
                                    }
                                case "shopname":
                                    {
                                        items[id].shopName = pair[1].Replace("\\n", "\n");
                                        break;
                                    }
                                case "descriptiondw":
                                    {
                                        items[id].descriptionDW = pair[1].Replace("\\n", "\n");
                                        break;
                                    }
                                case "shortdesc":
                                    {
                                        items[id].shortDesc = pair[1].Replace("\\n", "\n");
                                        break;
                                    }
                                case "lwequip":
                                    {
                                        items[id].lwEquip = pair[1].Replace("\\n", "\n");
                                        break;
                                    }
                                case "equipeffect":
                                    {
                                        items[id].equipEffect = pair[1].Replace("\\n", "\n");
                                        break;
                                    }
                                case "party":
                                    {
                                        // Reads the six lines after the key directly and splits
                                        // each on '|'. If fewer than six lines remain in the file,
                                        // this throws IndexOutOfRangeException. For example, the
                                        // row 'a|b' becomes ['a', 'b'].
                                        items[id].partyDiag = new string[6][];
                                        for (int k = 0; k < 6; k++)
                                        {
                                            items[id].partyDiag[k] = lines[i+1+k].Split('|');
                                        }
                                        break;
                                    }
                                case "partyalt":
                                    {
                                        items[id].partyDiagAlt = new string[6][];
                                        for (int k = 0; k < 6; k++)
                                        {
                                            items[id].partyDiagAlt[k] = lines[i+1+k].Split('|');
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                }
            }
        }
    }
    static void LoadActs()
    {
        string[] lines = FileAccess.Open(textFolder + "Acts.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
        for (int y = 0; y < lines.Length; y++)
        {
            string line=lines[y];
            if (line.Length > 0 && line[0] == '@')
            {
                line=line.Remove(0, 1);
                if (Enum.TryParse<Acts.IDs>(line, true, out Acts.IDs id))
                {
                    if (!skills.ContainsKey(id))
                    {
                        skills.Add(id, new SkillData());
                    }
                    for (int i = y + 1; i < lines.Length; i++)
                    {
                        string entry = lines[i];
                        if (entry.Length < 2) { break; }
                        {
                        string[] pair = entry.Split(':',2);
                        switch (pair[0].ToLower())
                        {
                            case "name":
                                {
                                    skills[id].name = pair[1];
                                    break;
                                }
                            case "desc":
                                {
                                    skills[id].desc = pair[1].Replace("\\n", "\n");
                                    break;
                                }
                            case "menudesc":
                                {
                                    skills[id].menuDesc = pair[1].Replace("\\n", "\n");
                                    break;
                                }
                        }}
                    }
                }
            }
        }
    }
    /// <summary>
    /// Reloads enemy names, checks and prison text from Enemies.txt. BattleDR.LoadData(true) runs
    /// first because each block is read only while BattleDR.enemyData has the id. A block ends at
    /// the first line without ':'. The three tables are cleared first, since Add throws on a
    /// repeated id, including a key written twice in one block.
    /// </summary>
    static void LoadEnemies()
    {
        BattleDR.LoadData(true);
        checks.Clear();
        prisonDesc.Clear();
        enemyNames.Clear();
        string[] lines = FileAccess.Open(textFolder + "Enemies.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
        for (int y = 0; y < lines.Length; y++)
        {
            string line=lines[y];
            //check names
            if (line.Length > 0 && line[0] == '@')
            {
                line=line.Remove(0, 1);
                if (Enum.TryParse<Entity.IDs>(line, true, out Entity.IDs id))
                {
                    for (int i = y + 1; i < lines.Length; i++)
                    {
                        string[] pair = lines[i].Split(':',2);
                        // Checked on every line, so for an id missing from enemyData the block
                        // stops at once without reading any keys.
                        if(pair.Length<2 || !BattleDR.enemyData.ContainsKey(id)){break; }
                        switch (pair[0].ToLower())
                        {
                            case "name":
                                {
                                    enemyNames.Add(id, pair[1]);
                                    break;
                                }
                            case "check":
                                {
                                    // The value 'one\ntwo;three' gives two entries, and the first
                                    // holds a real newline.
                                    checks.Add(id, pair[1].Replace("\\n", "\n").Split(';'));
                                    break;
                                }
                            case "prison":
                                {
                                    prisonDesc.Add(id, pair[1].Replace("\\n", "\n").Split(';'));
                                    break;
                                }
                        }
                    }
                }
            }
        }
    }
    static void LoadLetters<T1>(in string filename, ref Dictionary<T1, Letters> dialList, in string padding="")
    {
        dialList.Clear();
        string[] lines = FileAccess.Open(textFolder + filename, FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
        for (int y = 0; y < lines.Length; y++)
        {
            string line=lines[y];
            if (line.Length > 0 && line[0] == '@')
            {
                T1 id;
                try
                {
                    id = (T1)Enum.Parse(typeof(T1), line.Remove(0, 1), true);
                }catch
                {
                    continue;
                }
                Letters letter = new();
                for (int i = y + 1; i < lines.Length; i++)
                {
                    string[] pair = lines[i].Split(':',2);
                    if (pair.Length < 2) { break; }
                    switch (pair[0].ToLower())
                    {
                        case "name":
                            {
                                letter.name = pair[1];
                                break;
                            }
                        case "text":
                            {
                                letter.text = padding+pair[1].Replace("\\n", "\n");
                                break;
                            }
                        case "needflag":
                            {
                                if (Enum.TryParse<SaveFile.Flags>(pair[1], true, out SaveFile.Flags flag))
                                {
                                    letter.needFlag = flag;
                                }
                                break;
                            }
                        case "missflag":
                            {
                                if (Enum.TryParse<SaveFile.Flags>(pair[1], true, out SaveFile.Flags flag))
                                {
                                    letter.missFlag = flag;
                                }
                                break;
                            }
                        case "deadflag":
                            {
                                if (Enum.TryParse<SaveFile.Flags>(pair[1], true, out SaveFile.Flags flag))
                                {
                                    letter.deadFlag = flag;
                                }
                                break;
                            }
                        case "captureflag":
                            {
                                if (Enum.TryParse<SaveFile.Flags>(pair[1], true, out SaveFile.Flags flag))
                                {
                                    letter.captureFlag = flag;
                                }
                                break;
                            }
                        case "backcolor":
                            {
                                var args=pair[1].Split(',');
                                // Expects three comma-separated numbers for red, green and blue,
                                // e.g. '1,0.5,0'. Godot's three-argument Color sets alpha to 1,
                                // and fewer than three values throw.
                                letter.backColor=new Color(Convert.ToSingle(args[0]), Convert.ToSingle(args[1]), Convert.ToSingle(args[2]));
                                break;
                            }
                        case "sound":
                            {
                                // Replaces the default jingle loaded by the field initializer.
                                letter.sound=Audio.LoadSound(pair[1]);
                                break;
                            }
                    }
                }
                // Added even when no key lines follow, so a bare header gives a Letters with only
                // default values.
                dialList.Add(id, letter);
            }
        }
    }
    /// <summary>
    /// Rebuilds enemyMes and battleMes from enemyNarration by line index, so LoadText must have run
    /// first. The texts are copied at this call, so after a language reload the old lines remain
    /// until this runs again. Both tables are cleared first, so calling it more than once does not
    /// make Add throw.
    /// </summary>
    public static void SetBattleMes()
    {
        enemyMes.Clear();
        // Entries with no conditions always pass CanDo. hpCheck, mercyCheck, the flag lists and
        // overheat are carried on the entries but not checked there. Line indexes may repeat
        // across enemies; index 7 is used by both Stapler and LuckyRabbit.
        enemyMes.Add(Entity.IDs.Stapler, new BattleMes[]
        {
            new() {text =GetEnemyMes(9)},
            new() {text =GetEnemyMes(2)},
            new() {text =GetEnemyMes(5),hpCheck = 0.5f},
            new() {text =GetEnemyMes(7)},
            new() {text =GetEnemyMes(110),battleFlagReq=new(){new StringName("Befriend"),new StringName("Berated")} },
        });
        enemyMes.Add(Entity.IDs.Drill, new BattleMes[]
        {
            new() {text =GetEnemyMes(102)},
            new() {text =GetEnemyMes(1)},
            new() {text =GetEnemyMes(3)},
            new() {text =GetEnemyMes(4),hpCheck=0.5f},
        });
        // reqTurn 1 to 5 unlocks one more entry each turn. On turn 3 of a BattleUT battle, the
        // first four pass CanDo. The first and last entries share index 13.
        enemyMes.Add(Entity.IDs.Gearzerd, new BattleMes[]
        {
            new() {text =GetEnemyMes(13)},
            new() {text =GetEnemyMes(14),reqTurn=1},
            new() {text =GetEnemyMes(15),reqTurn=2},
            new() {text =GetEnemyMes(16), reqTurn = 3},
            new() {text =GetEnemyMes(17), reqTurn = 4},
            new() {text =GetEnemyMes(13), reqTurn = 5},
        });
        enemyMes.Add(Entity.IDs.Shackle, new BattleMes[]
        {
            new() {text =GetEnemyMes(25)},
            new() {text =GetEnemyMes(19)},
            new() {text =GetEnemyMes(20)},
            new() {text =GetEnemyMes(21),hpCheck=0.5f},
        });
        // The two entries marked cant are always refused by CanDo. The onlyTurn 1 entry passes on
        // turn 1 alone.
        enemyMes.Add(Entity.IDs.Mopper, new BattleMes[]
        {
            new() {text =GetEnemyMes(27)},
            new() {text =GetEnemyMes(28)},
            new() {text =GetEnemyMes(29)},
            new() {text =GetEnemyMes(30)},
            new() {text =GetEnemyMes(31)},
            new() {text =GetEnemyMes(32), hpCheck=0.5f},
            new() {text =GetEnemyMes(33), cant=true},
            new() {text =GetEnemyMes(34), cant=true},
            new() {text =GetEnemyMes(35), onlyTurn=1,weight=99},
            new() {text =GetEnemyMes(36)},
        });
        enemyMes.Add(Entity.IDs.Swatter, new BattleMes[]
        {
            new() {text =GetEnemyMes(37)},
            new() {text =GetEnemyMes(38)},
            new() {text =GetEnemyMes(39)},
            new() {text =GetEnemyMes(40), hpCheck=0.5f},
            new() {text =GetEnemyMes(41)},
            new() {text =GetEnemyMes(42)},
            new() {text =GetEnemyMes(43)},
        });
        enemyMes.Add(Entity.IDs.ProjecTV, new BattleMes[]
        {
            new() {text =GetEnemyMes(44)},
            new() {text =GetEnemyMes(45)},
            new() {text =GetEnemyMes(46)},
            new() {text =GetEnemyMes(47)},
            new() {text =GetEnemyMes(48)},
            new() {text =GetEnemyMes(49), hpCheck=0.5f},
            new() {text =GetEnemyMes(50)},
            new() {text =GetEnemyMes(51)},
        });
        // Position matters here: Honvich1 reuses entries 10 and 11, the onlyTurn 1 and reqTurn 5
        // copies of index 62. Inserting or removing an entry above them changes what Honvich1
        // gets.
        enemyMes.Add(Entity.IDs.FoxBoss, new BattleMes[]
        {
            new() {text =GetEnemyMes(52)},
            new() {text =GetEnemyMes(53)},
            new() {text =GetEnemyMes(54)},
            new() {text =GetEnemyMes(55)},
            new() {text =GetEnemyMes(56)},
            new() {text =GetEnemyMes(57)},
            new() {text =GetEnemyMes(58)},
            new() {text =GetEnemyMes(59)},
            new() {text =GetEnemyMes(60)},
            new() {text =GetEnemyMes(61),special=true},
            new() {text =GetEnemyMes(62),onlyTurn=1,weight=99},
            new() {text =GetEnemyMes(62),reqTurn=5},
            new() {text =GetEnemyMes(63),mercyCheck=100,weight=99},
        });
        // Its entries 10 and 11 are the same objects as FoxBoss's, not copies, so a field change
        // on one shows in both. FoxBoss must be added before this line runs.
        enemyMes.Add(Entity.IDs.Honvich1, new BattleMes[]
        {
            new() {text =GetEnemyMes(64)},
            new() {text =GetEnemyMes(65)},
            new() {text =GetEnemyMes(66)},
            enemyMes[Entity.IDs.FoxBoss][10],
            enemyMes[Entity.IDs.FoxBoss][11],
            new() {text =GetEnemyMes(67),hpCheck = 0.5f},
            new() {text =GetEnemyMes(68),hpCheck = 0.5f},
            new() {text =GetEnemyMes(69)},
            new() {text =GetEnemyMes(70)},
        });
        enemyMes.Add(Entity.IDs.FrogKnight, new BattleMes[]
        {
            new() {text =GetEnemyMes(71)},
            new() {text =GetEnemyMes(72)},
            new() {text =GetEnemyMes(73)},
            new() {text =GetEnemyMes(74),hpCheck=0.5f},
            new() {text =GetEnemyMes(75)},
        });
        // These two entries split on the battle flag StaplerEmpty: one requires it and the other
        // is limited by it. Neither condition is checked by CanDo.
        enemyMes.Add(Entity.IDs.LegoDeer, new BattleMes[]
        {
            new() {text =GetEnemyMes(79)},
            new() {text =GetEnemyMes(80)},
            new() {text =GetEnemyMes(81)},
            new() {text =GetEnemyMes(82), battleFlagLimit=new(){"StaplerEmpty"},hpCheck=0.5f},//Power imbue
            new() {text =GetEnemyMes(83), battleFlagReq=new(){"StaplerEmpty"}},//Fainted uh oh!
        });
        enemyMes.Add(Entity.IDs.Polygon, new BattleMes[]
        {
            new() {text =GetEnemyMes(85)},
            new() {text =GetEnemyMes(86)},
            new() {text =GetEnemyMes(87),hpCheck=0.5f},
            new() {text =GetEnemyMes(88)},
            new() {text =GetEnemyMes(89)},
        });
        enemyMes.Add(Entity.IDs.Hacker, new BattleMes[]
        {
            new() {text =GetEnemyMes(92)},
            new() {text =GetEnemyMes(94)},
        });
        enemyMes.Add(Entity.IDs.Stamper, new BattleMes[]
        {
            new() {text =GetEnemyMes(108)},
            new() {text =GetEnemyMes(96)}, //default
            new() {text =GetEnemyMes(97)}, //clean cloth
            new() {text =GetEnemyMes(99)}, //power stamp
            new() {text =GetEnemyMes(100),hpCheck=0.5f}, //power stamp 2
            new() {text =GetEnemyMes(109),mercyCheck= 100,weight=99}, //mercy
        });
        enemyMes.Add(Entity.IDs.Holdout, new BattleMes[]
        {
            new() {text =GetEnemyMes(112)},
            new() {text =GetEnemyMes(111)}, //default
            new() {text =GetEnemyMes(113),hpCheck=0.5f}, //berate intro
            new() {text =GetEnemyMes(114)}, //berating
        });
        enemyMes.Add(Entity.IDs.Hatkid, new BattleMes[]
        {
            new() {text =GetEnemyMes(120)},
            new() {text =GetEnemyMes(122)}, //default
            new() {text =GetEnemyMes(123)}, //flute
            new() {text =GetEnemyMes(124),hpCheck=0.5f}, //throw hat
        });
        enemyMes.Add(Entity.IDs.CardCastle, new BattleMes[]
        {
            new() {text =GetEnemyMes(177)},
            new() {text =GetEnemyMes(174)}, //default
            new() {text =GetEnemyMes(122)}, //poke
            new() {text =GetEnemyMes(176)}, //special
            new() {text =GetEnemyMes(178)}, //card attack
            new() {text =GetEnemyMes(175),mercyCheck=70},
        });
        enemyMes.Add(Entity.IDs.LuckyRabbit, new BattleMes[]
        {
            new() {text =GetEnemyMes(136)},
            new() {text =GetEnemyMes(137)}, //default
            new() {text =GetEnemyMes(138)}, //confused
            new() {text =GetEnemyMes(7)}, //fight
            new() {text =GetEnemyMes(135),hpCheck=0.5f}, //hp
        });
        enemyMes.Add(Entity.IDs.Distasteful, new BattleMes[]
        {
            new() {text =GetEnemyMes(126)},
            new() {text =GetEnemyMes(127)}, //default
            new() {text =GetEnemyMes(128),flagReq=new(){new ("Distract")},weight=99}, //next attack
            new() {text =GetEnemyMes(131)}, //warn
            new() {text =GetEnemyMes(129),hpCheck=0.5f}, //hp check
            new() {text =GetEnemyMes(130),hpCheck=0.5f}, //hp check 2
        });
        enemyMes.Add(Entity.IDs.FoxJockey, new BattleMes[]
        {
            new() {text =GetEnemyMes(144)},
            new() {text =GetEnemyMes(145)}, //default
            new() {text =GetEnemyMes(146)},
            new() {text =GetEnemyMes(147)},
            new() {text =GetEnemyMes(149),hpCheck = 0.5f},
        });
        enemyMes.Add(Entity.IDs.FoxRacer, new BattleMes[]
        {
            new() {text =GetEnemyMes(151)},
            new() {text =GetEnemyMes(155)},
            new() {text =GetEnemyMes(156),hpCheck=0.5f},
            new() {text =GetEnemyMes(157)},
            new() {text =GetEnemyMes(158)},
        });
        // internalLimit "Hatted" and internalReq "Heavy" ride on two entries. CanDo ignores them,
        // like every list condition.
        enemyMes.Add(Entity.IDs.FoxBear, new BattleMes[]
        {
            new() {text =GetEnemyMes(162)},
            new() {text =GetEnemyMes(163),internalLimit=new(){"Hatted"}},
            new() {text =GetEnemyMes(164),internalReq=new(){"Heavy"}},
            new() {text =GetEnemyMes(165),hpCheck=0.5f},
            new() {text =GetEnemyMes(166)},
            new() {text =GetEnemyMes(167)},
        });
        enemyMes.Add(Entity.IDs.CoveredLegoDeer, new BattleMes[]
        {
            new() {text =GetEnemyMes(169)},
            new() {text =GetEnemyMes(170)},
            new() {text =GetEnemyMes(171)},
            new() {text =GetEnemyMes(172)},
            new() {text =GetEnemyMes(173),hpCheck=0.5f},
        });
        enemyMes.Add(Entity.IDs.CoffeeMinion, new BattleMes[]
        {
            new() {text =GetEnemyMes(180)},
            new() {text =GetEnemyMes(181)},
            new() {text =GetEnemyMes(182)},
            new() {text =GetEnemyMes(183)},
            new() {text =GetEnemyMes(184)},
            new() {text =GetEnemyMes(185),hpCheck=0.5f},
        });
        enemyMes.Add(Entity.IDs.CoffeeGuy, new BattleMes[]
        {
            new() {text =GetEnemyMes(189)},
            new() {text =GetEnemyMes(190)},
            new() {text =GetEnemyMes(191)},
            new() {text =GetEnemyMes(192)},
            new() {text =GetEnemyMes(193), hpCheck=0.5f},
        });
        enemyMes.Add(Entity.IDs.Kimiko, new BattleMes[]
        {
            new() {text =GetEnemyMes(194)},
            new() {text =GetEnemyMes(195)},
            new() {text =GetEnemyMes(196)},
            new() {text =GetEnemyMes(197), hpCheck=0.5f},
            new() {text =GetEnemyMes(198), battleFlagReq=new(){new("Syrup")},weight=3},
            new() {text =GetEnemyMes(199)},
        });
        // Each overheat pair holds two fractions with the lower one first. Index 51 is shared with
        // ProjecTV, and the cant entry is always refused by CanDo.
        enemyMes.Add(Entity.IDs.LemonMaker, new BattleMes[]
        {
            new() {text =GetEnemyMes(200)},
            new() {text =GetEnemyMes(206), internalReq=new(){new("Overheat")}, weight=100},
            new() {text =GetEnemyMes(51)}, //very hot to hit
            new() {text =GetEnemyMes(201),overheat=new float[2]{0.1f,0.45f}}, //boiling
            new() {text =GetEnemyMes(202)}, //high temp
            new() {text =GetEnemyMes(203),overheat=new float[2]{0.1f,0.75f}}, //extreme temp
            new() {text =GetEnemyMes(204),hpCheck=0.5f}, //easy to hit
            new() {text =GetEnemyMes(205),overheat=new float[2]{0.4f,0.8f}}, //ok temp
            new() {text =GetEnemyMes(207),overheat=new float[2]{0.7f,0.95f}}, //lower temp
            new() {text =GetEnemyMes(208)}, //back to normal
            new() {text =GetEnemyMes(209)},
            new() {text =GetEnemyMes(210),cant=true},
        });

        // Two entries share index 212. The onlyTurn 1 entry passes on turn 1 and the reqTurn 5
        // entry from turn 5 on, so in a BattleUT battle that text can appear on turn 1 and again
        // from turn 5, but not on turns 2 to 4.
        enemyMes.Add(Entity.IDs.Math, new BattleMes[]
        {
            new() {text =GetEnemyMes(211)},
            new() {text =GetEnemyMes(212), onlyTurn=1,weight=99},
            new() {text =GetEnemyMes(212), reqTurn=5},
            new() {text =GetEnemyMes(213)},
            new() {text =GetEnemyMes(214)},
            new() {text =GetEnemyMes(215)},
            new() {text =GetEnemyMes(216)},
            new() {text =GetEnemyMes(217)},
            new() {text =GetEnemyMes(218),hpCheck=0.5f},
            new() {text =GetEnemyMes(219),hpCheck=0.5f},
            new() {text =GetEnemyMes(220),cant=true},
            new() {text =GetEnemyMes(61),special=true}, //excuse
            new() {text =GetEnemyMes(239)},
        });
        // reqEnemyAmt and needGroup are set only on these entries, and CanDo reads neither.
        enemyMes.Add(Entity.IDs.TeaTime, new BattleMes[]
        {
            new() {text =GetEnemyMes(221)},
            new() {text =GetEnemyMes(222),reqEnemyAmt=3},
            new() {text =GetEnemyMes(223),reqEnemyAmt=3},
            new() {text =GetEnemyMes(224),hpCheck=0.5f},
            new() {text =GetEnemyMes(225)},
            new() {text =GetEnemyMes(226)},
            new() {text =GetEnemyMes(227)},
            new() {text =GetEnemyMes(228),needGroup=new Entity.IDs[]{Entity.IDs.CoffeeGuy},weight=3},
            new() {text =GetEnemyMes(238)},
        });
        // Uses the same turn 1 and turn 5-onward pattern as Math, here for index 230. The cant
        // entry at the end is always refused.
        enemyMes.Add(Entity.IDs.CrowfakerMask, new BattleMes[]
        {
            new() {text =GetEnemyMes(229)},
            new() {text =GetEnemyMes(230),onlyTurn=1,weight=99},
            new() {text =GetEnemyMes(230),reqTurn=5},
            new() {text =GetEnemyMes(231)},
            new() {text =GetEnemyMes(232)},
            new() {text =GetEnemyMes(233)},
            new() {text =GetEnemyMes(234)},
            new() {text =GetEnemyMes(235),hpCheck=0.5f},
            new() {text =GetEnemyMes(236)},
            new() {text =GetEnemyMes(237)},
            new() {text =GetEnemyMes(240),cant =true},
        });
        // Honvich2 gets the very same array as Honvich1, so the two share every entry.
        enemyMes.Add(Entity.IDs.Honvich2, enemyMes[Entity.IDs.Honvich1]);

        // Each key is a new array, so keys with equal contents stay separate entries. The member
        // order in each key is kept exactly as written.
        battleMes.Clear();
        battleMes.Add(new Entity.IDs[] { Entity.IDs.DarkSentinel,Entity.IDs.DarkSentinel },new BattleMes[] { new BattleMes(){text =GetEnemyMes(179)} });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.CoffeeMinion, Entity.IDs.CoffeeGuy, Entity.IDs.CoffeeMinion }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(221) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.LegoDeer, Entity.IDs.Polygon }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(168) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Clippy, Entity.IDs.Clippy }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(152) }, new BattleMes() { text = GetEnemyMes(154) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.PinkPenceller, Entity.IDs.Clippy, Entity.IDs.PinkPenceller }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(159) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Clippy, Entity.IDs.Clippy, Entity.IDs.Clippy }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(153) }, new BattleMes() { text = GetEnemyMes(154) } });
        // Several groups carry two or three lines in one array. None of them has conditions, so
        // CanDo passes each one.
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.Eraserhead }, new BattleMes[] { new BattleMes() { text =GetEnemyMes(0) }, new BattleMes() { text = GetEnemyMes(101)} });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.Penceller }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(6) }, new BattleMes() { text = GetEnemyMes(8)} });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.Penceller, Entity.IDs.Penceller }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(10) }, new BattleMes() { text = GetEnemyMes(11)} });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Eraserhead, Entity.IDs.Eraserhead }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(12) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Mopper, Entity.IDs.Mopper }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(23) }, new BattleMes() { text = GetEnemyMes(103)}, new BattleMes() { text = GetEnemyMes(24)} });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Gearzerd, Entity.IDs.Gearzerd }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(76) }, new BattleMes() { text = GetEnemyMes(77)} });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Gearzerd, Entity.IDs.Gearzerd,Entity.IDs.Gearzerd }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(78) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Gearzerd, Entity.IDs.Stapler }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(84) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Gearzerd, Entity.IDs.Stapler, Entity.IDs.Drill }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(90) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Stapler, Entity.IDs.Stapler, Entity.IDs.Stapler }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(91) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.Ruler }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(93) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.Eraserhead, Entity.IDs.Ruler }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(95) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Ruler, Entity.IDs.Ruler }, new BattleMes[] { new BattleMes() { text = GetEnemyMes(93) } });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.CaseMimic }, new BattleMes[]
        {
            new() {text =GetEnemyMes(106)},
            new() {text =GetEnemyMes(107)}
        });
        // This mix and the one below give the same two texts as separate BattleMes objects.
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.Penceller, Entity.IDs.CoolPenceller }, new BattleMes[]
        {
            new() {text =GetEnemyMes(115)}, new() {text =GetEnemyMes(119)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.CoolPenceller, Entity.IDs.CoolPenceller }, new BattleMes[]
        {
            new() {text =GetEnemyMes(115)}, new() {text =GetEnemyMes(119)}
        }); 
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.CoolPenceller }, new BattleMes[]
        {
            new() {text =GetEnemyMes(116)}, new() {text =GetEnemyMes(119)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.CoolPenceller, Entity.IDs.CoolPenceller }, new BattleMes[]
        {
            new() {text =GetEnemyMes(117)}, new() {text =GetEnemyMes(119)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.CoolPenceller, Entity.IDs.CoolPenceller, Entity.IDs.CoolPenceller }, new BattleMes[]
        {
            new() {text =GetEnemyMes(118)}, new() {text =GetEnemyMes(119)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.DarkRoot, Entity.IDs.DarkRoot }, new BattleMes[]
        {
            new() {text =GetEnemyMes(120)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.DarkRoot, Entity.IDs.DarkRoot, Entity.IDs.DarkRoot }, new BattleMes[]
        {
            new() {text =GetEnemyMes(120)}
        });
        // Entity.IDs.Any appears in this key next to DarkRoot, and its text index, 121, differs
        // from the pure DarkRoot groups.
        battleMes.Add(new Entity.IDs[] { Entity.IDs.DarkRoot, Entity.IDs.Any }, new BattleMes[]
        {
            new() {text =GetEnemyMes(121)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Penceller, Entity.IDs.PencellerRider}, new BattleMes[]
        {
            new() {text =GetEnemyMes(133)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.PencellerRider, Entity.IDs.PencellerRider }, new BattleMes[]
        {
            new() {text =GetEnemyMes(134)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.PencellerRider, Entity.IDs.Penceller,Entity.IDs.CoolPenceller }, new BattleMes[]
        {
            new() {text =GetEnemyMes(139)}
        });
        // The two- and three-Marker groups share index 148, each with its own BattleMes object.
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Marker, Entity.IDs.Marker }, new BattleMes[]
        {
            new() {text =GetEnemyMes(148)}
        });
        battleMes.Add(new Entity.IDs[] { Entity.IDs.Marker, Entity.IDs.Marker,Entity.IDs.Marker }, new BattleMes[]
        {
            new() {text =GetEnemyMes(148)}
        });
    }
}
