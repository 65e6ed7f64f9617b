/*
 * Holds one save slot's game state: story flags, numbered counters, party stats, inventories,
 * letters, apprehended entities and position. It also provides static helpers that work on the
 * file held in the static current field. HasFlag answers a flag either from the stored flag set
 * or, for certain flags, from live party, inventory, room and battle state; HasFlags and CanDo
 * combine those answers into spawn and despawn conditions. Save copies the player's position, room
 * and party stats into current before writing it as JSON to a per-slot file, and LoadStats copies
 * the saved per-member rows back into the party. Most static helpers dereference current, so it
 * must be assigned first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using Godot.Collections;
using Newtonsoft.Json;

//savefile class;
[Serializable]
public class SaveFile :ICloneable{
	//enum for flags
	public enum Flags{
		/// <summary>
		/// NULL and every negative member except KanaViolentCh1 and None are answered by a case in
		/// HasFlag rather than by the stored set. NULL always reads false and ALWAYS always reads
		/// true, whatever the set holds.
		/// </summary>
		NULL = 99999,
		ALWAYS = -99999,
		ColeInParty = -1000,
		StillAngryD2 = -29, 
		HasTape = -28,
		C2ArchElevatorPassHint = -27,
		FailedMoochQuestD2 = -26,
		NoTPNecklace1 = -25,
		HatIsOn = -24,
		LateNight = -23,
		ColeSolo = -22,
		AnyApprehended = -21,
		AllPencellersD2 = -20,
		HasGoldBell = -19,
		KanakoLeading = -18,
		KanakoSolo = -17,
		KanaViolentCh1 = -16,
		KanaViolentStart = -15,
		MarkerAndStapler = -14,
		InMemoryGame = -13,
		InJail = -12,
		HasLetter = -11,
		HasNecklace = -10,
		PartySplit = -9,
		FullStorage = -8,
		FullWeapon = -7,
		FullArmor = -6,
		FullLInv = -5,
		FullDInv = -4,
		SpareMore = -3,
		FightMore = -2,
		None = -1,

		/// <summary>
		/// Values from here up are normally looked up in the flags set. The exceptions are
		/// KanakoFollowing, AxisFollowing, StephFollowing, JuneFollowing and GizmoFollowing, which
		/// HasFlag computes from the party and followers. IsInDW has an explicit case that falls
		/// through to the set.
		/// </summary>
		IsInDW = 0,
		KanakoFollowing = 1,
		AxisFollowing = 2,
		StephFollowing = 3,
		JuneFollowing = 4,
		SawKetsukaneWindow = 5,
		AxisCutoutKanako = 6,
		Day1End = 7,
		Day2End = 8,
		Day3End = 9,
		Day4End = 10,
		Day5End = 11,
		Day6End = 12,
		CerobaDay1Talk = 13,
		IntroEvent = 14,
		WeirdStart = 15,
		FirstCrateGate = 16,
		FirstPuzzleSign = 17,
		FirstDW1Chest = 18,
		SavedKanakoCh1 = 19,
		ApprehendTutorial = 20,
		KanakoFirstDWTalk = 21,
		KanakoRoomAfterRescueTalk = 22,
		SecondDW1Chest = 23,
		EnemyAfterKanako1 = 24,
		EnemyAfterKanako2 = 25,
		EnemyAfterKanako3 = 26,
		FreedFromJail = 27,
		MossChecked = 28,
		AteMoss = 29,
		KanakoCommentsOnMoss = 30,
		PrisonTriedCrack = 31,
		DisagreedWardenFirstTalk = 32,
		WardenExposited = 33,
		KanakoBearTalk = 34,
		DarkPrisonRightTalk = 35,
		DarkPrisonSouthTalk = 36,
		BearingDefeated = 37,
		WeaponTalk = 38,
		KanakoTalkAfterTutorial = 39,
		DidApprehendTutorial = 40,
		KanakoLakeTalk = 41,
		MoneyChestLake = 42,
		PenniltonFought = 43,
		PenniltonCaught = 44,
		LuncherFought = 45,
		LuncherCaught = 46,
		BearingFought = 47,
		BearingCaught = 48,
		BackpackFirstTalk = 49,
		RubbermanTalk = 50,
		KanakoTownDiag = 51,
		KanakoPhoneEvent = 52,
		ChestBridgeRoom = 53,
		KanakoLandscapeDiag = 54,
		PencellerSidePath = 55,
		EraserSidePath = 56,
		PencellerSidePath2 = 57,
		ChestBridgeRoom2 = 58,
		WardenApprehendRegular = 59,
		PeniltonDEAD = 60,
		LuncherDEAD = 61,
		BearingDEAD = 62,
		KanakoMemoryGameRoomBefore = 63,
		KanakoMemoryGameInProgress = 64,
		KanakoMemoryGameRoomAfter = 65,
		KanakoPostPennyWeird = 66,
		KanakoPostPennyNormal = 67,
		MP3DarknerTalk = 68,
		BeatMemoryGame = 69,
		YellowPaintEvent = 70,
		MemoryGameWin = 71,
		PenGuyFirstTalk = 72,
		KanakoLakeWeird = 73,
		BearingFortFirstPuzzle = 74,
		KanakoTalkBFortFirstPRoom = 75,
		BFortTrashCan = 76,
		KanakoGateNote = 77,
		KanakoGateEvent = 78,
		BearingFortMainGate = 79,
		BearingFortUpRoomLock = 80,
		MopperMainHall1 = 81,
		MopperMainHall2 = 82,
		PencellerMainHall = 83,
		WeirdedOnce = 84,
		BearFortLeftMinigame = 85,
		BBallTalk1 = 86,
		BBallTalk2 = 87,
		BBallPlayedOnce = 88,
		BBallKanakoTalk1 = 89,
		BBallKanakoTalk2 = 90,
		BBallKanakoTalk3 = 91,
		KanakoWeirdTalkBreakRoom = 92,
		KanakoTalkBreakRoom = 93,
		MopperBigCorridor1 = 94,
		MopperBigCorridor2 = 95,
		MopperBigCorridor3 = 96,
		MopperBigCorridor4 = 97,
		KanakoTalkFortBigCorridor = 98,
		KanakoWarningBeforeBear = 99,
		KanakoTalkBearPrison = 100,
		KanakoWarningBeforeFountain = 101,
		BearFortTreasureRoom = 102,
		BearFortGotTreasure = 103,
		BearFortTreasureTalk = 104,
		BearTreasureChest1 = 105,
		BearTreasureChest2 = 106,
		BearTreasureChest3 = 107,
		BearFortTreasureInvFull = 108,
		BearTreasureLost = 109,
		KanakoTalkTreasurePost = 110,
		NightTime = 111,
		SchoolFountainSealed = 112,
		FoxFirstTalk = 113,
		FoxDefeated = 114,
		FoxFullInvSpare = 115,
		FoxFullInvDefeat = 116,
		FoxGotItem = 117,
		PenGuyReturn = 118,
		SchoolCheckedLock = 119,
		MagicDoorActive = 120,
		WardenTalkEndDay1 = 121,
		WardenInnocentTalk = 122,
		DinaDay1Talk = 123,
		VirgilDay1 = 124,
		AfterDinnerDay1 = 125,
		MartletHouseCheckD1 = 126,
		IgnoredCerobaCallD1 = 127,
		FirstKetsuShopEvent = 128,
		CerobaTalkChujinDoor = 129,
		KanakoDiscussDay1 = 130,
		ListenedToCCDay1 = 131,
		ReturnedNecklace = 132,
		GaveLetterMartlet = 133,
		LuncherDisappear = 134,
		StarloDay1 = 135,
		VirgilDay1Weird = 136,
		VirgilDay1Rejected = 137,
		NicePenceller = 138,
		BearingSpareItem = 139,
		BearingSpared = 140,
		KanakoTalkPostBearingF = 141,
		PenGuyPrison = 142,
		KanakoTalkNorthPrisonTalk = 143,
		KanakoApprehendTalk = 144,
		MoochTalkD1 = 145,
		AnnoyedDecibat = 146,
		MartEventDay2 = 147,
		MailWhaleDay2 = 148,
		KanakoEventDay2 = 149,
		SchoolRecessDay2 = 150,
		JuneRecessDay2 = 151,
		MelodyEventDay2 = 152,
		RedLetterDay2 = 153,
		EnterDarkJailDay2 = 154,
		WardenTalkDay2 = 155,
		PostWardenOutDWTalkDay2 = 156,
		CerobaEventDay2 = 157,
		FridgeDay2 = 158,
		Day2KanakoRoomCheck = 159,
		KanakoRedLetterDWEntTalk = 160,
		AxisEvent = 161,
		AxisFirstTalk = 162,
		AxisTalkSlide = 163,
		DW2Overview = 164,
		DW2MagicDoor = 165,
		LockLightWorldPortal = 166,
		WardenRobotopiaTalk = 167,
		Gizzard1 = 168,
		Gizzard2 = 169,
		ChestDW2_1 = 170,
		FirstPuzzleDW2 = 171,
		Gizzard3 = 172,
		KanakoTalkWaterGun = 173,
		Puzzle2_DW2 = 174,
		ChestDW2_2 = 175,
		DW2Room2Stapler = 176,
		DW2Room2Wrench = 177,
		DW2Room2Gear = 178,
		DW2PlanTalk = 179,
		DW2TownTVEvent = 180,
		Puzzle3_DW2 = 181,
		FactoryMainEnemyLeft = 182,
		FactoryMainEnemyRight = 183,
		FactoryPuzzle1 = 184,
		FactoryPuzzle2 = 185,
		AxisPuzzleTalk = 186,
		EnemyBeforeFactory = 187,
		FactoryRightPuzzle1 = 188,
		TalkFactoryRight = 189,
		ChestFactoryRight = 190,
		FactoryRightEnemy = 191,
		ChestFactoryLeft = 192,
		ChestFactoryLeft2 = 193,
		TalkFactoryLeft = 194,
		FactoryLeftEnemy1 = 195,
		FactoryLeftEnemy2 = 196,
		FactoryFirstSwitch = 197,
		ClawTalk = 198,
		TramEvent = 199,
		AxisTrashEvent = 200,
		AxisSoloTalk = 201,
		AxisTrashTreasure = 202,
		PuzzleChujinDWTrash = 203,
		AxisTrashPuzzleTalk = 204,
		AxisHandGet = 205,
		FirstUpstairsTalk = 206,
		UpstairsOverview =207,
		BunBunEvent1 = 208,
		BunBunEvent2 = 209,
		KanakoFountainTalk = 210,
		KanakoTosterTalk = 211,
		UpstairsGreenChest = 212,
		UpstairsTalk2 = 213,
		RangerEvent = 214,
		RangerTalk = 215,
		RangerBlueBalloon = 216,
		ArchiveChestOutside = 217,
		ArchivesPC = 218,
		PenGuyTalkDay2 = 219,
		ChujinShopTalk = 220,
		PenGuyRestRoom = 221,
		SchoolJokeDuoD2 = 222,
		BBallPity1 = 223,
		BBallPity2 = 224,
		BBallPitied = 225,
		BellCrusherPity = 226,
		BBallChestOpen = 227,
		EnemyAfterKanako4 = 228,
		EnemyAfterKanako5 = 229,
		EnemyAfterKanako6 = 230,
		AfterKanakoBridgeOpen = 231,
		PedlaHospitalD1 = 232,
		KTalkPrisonRightBD = 233,
		WarpDoorFirst = 234,
		BenchTSouth = 235,
		BenchTMain =236,
		BenchDW2Archive = 237,
		KanakoFishFirstTalk = 238,
		FishGuyFirstTalk = 239,
		FishGuyTaskDay2 = 240,
		PedlaHospitalD2 = 241,
		StarloDadDay2 = 242,
		ViolettaD2 = 243,
		BlackjackD2 = 244,
		MochaEventD1 = 245,
		StarloEventD2 = 246,
		RobaDay2Early = 247,
		StartFromD2 = 248,
		GizmoTalkD1 = 249,
		FoxDoorUnlock = 250,
		GizmoFollowing = 251,
		SaveLW = 252,
		ThormasEventFirst = 253,
		FirstHug = 254,
		KanakoTalkForestC1 = 255,
		ForestDW1Chest1 = 256,
		ChestHintForestC1 = 257,
		ForestDW1Chest2 = 258,
		ForestDW1Chest3 = 259,
		MimicForestC1_1 = 260,
		MimicForestC1_2 = 261,
		MimicForestC1_3 = 262,
		BoughtFlashlight = 263,
		BoughtMetalPipe = 264,
		BoughtMotherboard = 265,
		ThormasEventForest = 266,
		KanakoWarnThormasTown = 267,
		RockyIntroduction = 268,
		ThormasHouseEvent = 269,
		MimicUnderBridgeC1 = 270,
		KanakoCommentOnScissors = 271,
		KanakoCommentedOnScissors = 272,
		KanakoRestForestC1 = 273,
		ForestBridgeChaseC1 = 274,
		PencellerWarningChaseRoom = 275, 
		ChestChaseRoomEnd = 276,
		PencellerChaseRoomFirst = 277,
		FirstBlobRoom1 = 278,
		FirstBlobRoom2 = 279,
		FirstBlobRoom3 = 280,
		TentacleCh1 = 281,
		BeforeKanakoBridgeOpen = 282,
		CloakedFigCh1 = 283,
		ChestBeforeKanako = 284,
		PuzzleBeforeKanako1 = 285,
		PuzzleBeforeKanako2 = 286,
		PuzzleBeforeKanako2B = 287,
		FirstBlobRoom4 = 288,
		FirstBlobRoom5 = 289,
		KanakoWardenHelpersTalk = 290,
		KanakoPencellerComment = 291,
		PencellerMinigameCompletedOnce = 292,
		KanakoPencellerMinigameComplete = 293,
		PenniltonIntro = 294,
		CheckedWantedPoster = 295,
		PenniltonFled1 = 296,
		PenniltonBought = 297,
		FoxlaceForestEvent = 298,
		HonvichDistracted = 299,
		PenGuyAngerEvent = 300,
		PenGuyAvoidCrashOut =301,
		PenniltonFled2 = 302,
		ThormasInFort1 = 303,
		PencellerEventFort2 = 304,
		PenGuyDebt = 305,
		MimicPencellerRoom = 306,
		BearFort2BossRoomUnlock = 307,
		ChestPencellerRoom = 308,
		BearFort2FShortcut = 309,
		BearFortMiniboss = 310,
		Ruler2F1 = 311,
		Ruler2F2 = 312,
		Rider2F = 313,
		HonvichFled = 314,
		HonvichCaptured = 315,
		CheckedFoxStatueCh1 = 316,
		BellOnStatueCh1 = 317,
		RiderOnForest = 318,
		ThormasForestEvent2 = 319,
		ForestDW1P2Chest1 = 320,
		ForestDW1P2Chest2 = 321,
		ForestDW1P2Chest3 = 322,
		ForestDW1P2Chest4 = 323,
		BearFort2FLeftGate = 324,
		FoxHiddenChest = 325,
		GotFakeCoin = 326,
		BearFortPrisonGateSplat = 327,
		ChestBearPrison = 328,
		ThormasFoxHint = 329,
		ThormasEvent2F = 330,
		BBallAngry = 331,
		GizmoD2Talk = 332,
		KanaAngryFromBattle = 333,
		KanaAngryTalk = 334,
		RootForest1_1 = 335,
		RootForest1_2 = 336,
		RootForest1_3 = 337,
		MP3DarknerTalk2 = 338,
		GotChowder =339,
		AxisBombMove = 340,
		AxisFireMove = 341,
		AxisHealMove = 342,
		AxisBoostMove = 343,
		HardMode = 344,
		BoughtGoldBell =345,
		ThormasPrisonEvent = 346,
		BlacksmithFirst = 347,
		CoffeeGuyFirst = 348,
		GuardenerFirst = 349,
		GuardenerMovedDoor = 350,
		BatterFirst = 351,
		BatterGotCard = 352,
		OpenedCoffeeHideout = 353,
		GotBrokenShower = 354,
		C2InnFirstSleep = 355,
		C2InnIntroduction = 356,
		C2CloudBridgeOpen =357,
		C2CloudChest1 = 358,
		C2CloudChest2 = 359,
		KanakoCloudTalk = 360,
		C2CloudEnemySide1 = 361,
		C2CloudEnemySide2 = 362,
		C2CloudEnemyMain1 = 363,
		C2CloudEnemyMain2 = 364,
		C2CloudEnemyMain3 = 365,
		C2ArchivesElevatorFirst = 366,
		ArchElvUnlock1 = 367,
		ArchElvUnlock2 = 368,
		KanakoArchiveMessTalk = 369,
		DrankMineSoda = 370,
		MineAccessDay2 = 371,
		PickedHandMirrorDay2 = 372,
		MinesDay2EnterEvent = 373,
		MinesGotSoda = 374,
		KanakoDateDay2 = 375,
		MinerStoppedPartyDay2 = 376,
		MinerGaveSoda = 377,
		MinesSodaTry2 = 378,
		ChujinFountainSealed = 379,
		HatOnDay2Selfie = 380,
		DateDay2TookSelfie = 381,
		CanEnterMines = 382,
		KanakoDateDay2Start = 383,
		AfterDinnerDay2 = 384,
		LateDay2 = 385,
		KanakoRoomPostDWD2= 386,
		SadieEventDay2 = 387,
		GizmoJoinsD2 = 388,
		SadieEventDay2_2 = 389,
		MorayMomD2 = 390,
		MelodyEventDay2Night = 391,
		MoochTalkD2PreNight = 392,
		ReturnedHandMirror = 393,
		GizmoFishComment = 394,
		FlowerGirlsDay2 = 395,
		C2ArchPuzzle1 = 396,
		C2ArchChest1 = 397,
		C2ArchChest2 = 398,
		C2ArchChest3 = 399,
		C2ArchPuzzle2 = 400,
		C2ArchPuzzle3 = 401,
		ArchivesPassBruteForce = 402,
		ArchivesPassFirstTry = 403,
		ArchivesPassKanakoWarn = 404,
		C2AxisSplitComment = 405,
		ArchivesGotPass1 = 406,
		ArchivesGotPass2 = 407,
		ArchivesCheckedGate = 408,
		ArchivesEnemy1 = 409,
		ArchivesEnemy2 = 410,
		ArchivesEnemy3 = 411,
		C2ArchChest4 = 412,
		C2ArchChest5 = 413,
		C2ArchPuzzle2FinalLock = 414,
		C2Puzzle2Talk = 415,
		ArchivesPassGate = 416,
		ArchivesPassBruteForceInsist = 417,
		C2ElevatorTalk = 418,
		C2ElevatorHint1 = 419,
		C2ElevatorHint2 = 420,
		C2ElevatorGame = 421,
		GanchoRoomChest = 422,
		GanchoEncounter = 423,
		GanchoPeaceful = 424,
		GanchoFight = 425,
		GanchoFullInv = 426,
		GanchoFullInvChest = 427,
		PostGanchoKanakoTalk = 428,
		C2GotBomb = 429,
		C2ArchivesTopChest1 = 430,
		C2ArchivesTopChest2 = 431,
		C2SpireBombEvent = 432,
		C2SpireCardEvent = 433,
		C2EnteredSpire = 434,
		C2RangerBeforeSpire = 435,
		AxisCanisterInCloudShop = 436,
		TosterSpireFirst = 437,
		SpireFirstEnter = 438,
		SpireDarknessTalk = 439,
		SpireTheaterEvent = 440,
		SpireChujinRescue = 441,
		SpireChujinRoomUnlock = 442,
		ChujinSavedTalk = 443,
		KanakoGateTalk = 444,
		SpireBridge1 = 445,
		SpireBridge2 = 446,
		SpireLockdownStart = 447,
		SpireLockdownEnd = 448,
		SpireBridge3 = 449,
		SpireRangerEvent1 = 450,
		SpireRangerEvent2 = 451,
		SpireChest1 = 452,
		SpireChest2 = 453,
		SpireChest3 = 454,
		SpireRangerEvent3 = 455,
		SpireDropTalk1 = 456,
		SpireDropTalk2 = 457,
		SpireSecurityEvent1 = 458,
		SpireBridge4 = 459,
		SpireCenterTalk1 = 460,
		SpireCardGet1 = 461,
		SpireChujinFallEvent =462,
		SpireChujinFountainTalk = 463,
		SpireChujinDropRoomTalk = 464,
		SpireCafeTramGuy = 465,
		SyrupFought = 466,
		SyrupDefeat = 467,
		SyrupSpare = 468,
		SyrupCapture = 469,
		SpireChujinTV1 = 470,
		SpireChujinTV2 = 471,
		SyrupInteracted = 472,
		SyrupBought = 473,
		C2CloudBridgeAlley = 474,
		SpireElevatorEvent = 475,
		SpireChest4 = 476,
		SpireChest5 = 477,
		SpireCorridor2Gate = 478,
		SpireChujinTV3 = 479,
		SpireElevBarrier1 = 480,
		SpireElevBarrier2 = 481,
		SpireElevBarrier3 = 482,
		SpireChest6 = 483,
		ToasterFought = 484,
		ToasterDefeated = 485,
		ToasterCaptured = 486,
		C2ChujinPreFountain = 487,
		ChujinForgive = 488,
		SyrupSnitched = 489,
		GotCoffeeKey = 490,
		ToldRobaHerCookingSucks = 491,
		Day2KanakoDiscussion = 492,
		C2RangerDoorKnock = 493,
		WardenHonvichTalk = 494,
		WardenSyrupTalk = 495,
		WardenEndDay2 = 496,
		C2AlleyChest = 497,
		BunBunFought = 498,
		BunBunDefeat = 499,
		BunBunCapture = 500,
		CoffeeFought = 501,
		CoffeeDefeated = 502,
		CoffeeCaptured = 503,
		AxisNoticeTalk = 504,
		C2CalcTosterTalk = 505,
		PenGuyTPNecklace1 = 506,
		ChujinTheaterTalk = 507,
		GotCopperCoil = 508,
		BunBunSpare = 509,
		BunBunJailTalk = 510,
		BeroDay2 = 511,
		BunBunBatGet = 512,
		VirgilQuestDay2 = 513,
		MoochQuestD2 = 514,
		AceEventD2 = 515,
		CafeBackroomsCandy = 516,
		StarloDadTapeD2 = 517,
		BritzNMochaD2 = 518,
		C2Trade1 = 519,
		C2Trade2 = 520,
		C2Trade3 = 521,
		C2Trade4 = 522,
		C2Trade5 = 523,
		C2PassElevHintEvent = 524,
		MercyLocked = 525,
		FoxSpared = 526,
		MartD2Night1 = 527,
		MartD2Night2 = 528,
		SpireLastPuzzle = 529,
		SpireEnemy1 = 530,
		SpireEnemy2 = 531,
		SpireEnemy3 = 532,
		SpireEnemy4 = 533,
		SpireEnemy5 = 534,
		SpireEnemy6 = 535,
		SpireEnemy7 = 536,
		SpireEnemy8 = 537,
		SpireEnemy9 = 538,
		ArchivesEnemy4 = 539,
		KanakoSaveTalk = 540,
		KanaAltRouteCh2 = 541,
		TramAltD2 = 542,
		ArchPassAltD2 = 543,
		SyrupAltD2 = 544,
		BunBunAltD2 = 545,
		TosterAltD2 = 546,
		KanakoAngryAbortD2 = 547,
		GotBrokenSpray = 548,
		KanakoTakenByCraneD2 = 549,
		ArchEntranceAltD2 = 550,
		BunBunTalkedDown = 551
	}
	
	//enum for letters
	public enum Letters{
		/// <summary>
		/// -1 is the "no letter" value; real letters start at 0.
		/// </summary>
		None = -1,
		MoAd = 0,
		KanakoDay2 = 1,
		VirgilDay2 = 2,
		CrumpledNoteD2 = 3,
		NoiseComplaint = 4,
		KanakoSelfie = 5,
		KanakoSelfieHat = 6,
		MoochLetter = 7,
		Bulletin1 = 8,
		Bulletin1B = 9,
		Bulletin2 = 10,
		Bulletin2B = 11
	}
	/// <summary>
	/// Indices into the 100-slot values array, so each must stay below 100. battlesDefeated and
	/// battlesSpared hold the same indices as defeatedTotal and sparedTotal, so both pairs of names
	/// read and write the same slots.
	/// </summary>
	public const int kanakoCounter = 0;
	public const int kanakoAngry = 12;
	public const int sparedTotal = 1;
	public const int defeatedTotal = 2;
	public const int gameProgress = 5;
	public const int totalFights = 6;
	public const int angerMoments = 17;
	public const int kanakoViolentBattles = 19;
	public const int hugAmt = 13;
	public const int currentDay = 9;
	public const int battlesDefeated = 2;
	public const int battlesSpared = 1;
	/// <summary>
	/// Named indices into values; battleEncounters is the totalFights counter.
	/// </summary>
	public enum Values { battleEncounters = totalFights }
	/// <summary>
	/// Which entrance of a room the party last came through; lives for the session, not the save.
	/// </summary>
	public static int lastEntranceId;
	
	//current save file
	public static SaveFile current;
	
	//stores flags
	[JsonInclude]
	public System.Collections.Generic.HashSet<Flags> flags = new System.Collections.Generic.HashSet<Flags>();

	//channel 0 is kanako's counter; 12 is kanako's anger; 13 is hugs; 5 is gameProgress; 9 is current day;
	//17 anger moments;
	//19 kanako violent battle count
	[JsonInclude]
	public int[] values = new int[100];
	//day, hour, minute
	[JsonInclude]
	public int[] time = new int[3];
	/// <summary>
	/// Read by the KanakoLeading check alongside the first entry of activeParty, so a party member
	/// can count as leader without being first in the list.
	/// </summary>
	[JsonInclude]
	public Party.IDs actualLeader;
	//array for each member
	// 0 hp, 1 maxhp, 2 atkbonus, 3 defbonus, 4 lvl, 5-7 equip, 8 title, 9 hpbonus
	[JsonInclude]
	public System.Collections.Generic.List<int[]> partyData = new System.Collections.Generic.List<int[]>();
	//light world items
	[JsonInclude]
	public System.Collections.Generic.List<Items.IDs> lwItems = new System.Collections.Generic.List<Items.IDs>();
	//dark world normal items
	[JsonInclude]
	public System.Collections.Generic.List<Items.IDs> dwItems = new System.Collections.Generic.List<Items.IDs>();
	//dark world armor/weapon items
	[JsonInclude]
	public System.Collections.Generic.List<Items.IDs> dwArmor = new System.Collections.Generic.List<Items.IDs>();
	[JsonInclude]
	public System.Collections.Generic.List<Items.IDs> dwWeapon = new System.Collections.Generic.List<Items.IDs>();
	//storage
	[JsonInclude]
	public System.Collections.Generic.List<Items.IDs> storage = new System.Collections.Generic.List<Items.IDs>();

	//keys
	[JsonInclude]
	public System.Collections.Generic.List<Items.IDs> dwKey = new System.Collections.Generic.List<Items.IDs>();

	//party's actual position IDs
	[JsonInclude]
	public System.Collections.Generic.List<int> activeParty = new System.Collections.Generic.List<int>();
	/// <summary>
	/// Changed through AddMoney, which keeps it between 0 and 9999.
	/// </summary>
	[JsonInclude]
	public int dollars;
	[JsonInclude]
	public int exp;
	[JsonInclude]
	public int gold = 2;
	[JsonInclude]
	public int love = 1;
	/// <summary>
	/// Save overwrites this with the LV of the first party member each time it runs.
	/// </summary>
	[JsonInclude]
	public int lv = 1;
	[JsonInclude]
	public int slot;
	[JsonInclude]
	public int version;
	//letters not read
	[JsonInclude]
	public System.Collections.Generic.List<Letters> letters = new System.Collections.Generic.List<Letters>();
	//letters read
	[JsonInclude]
	public System.Collections.Generic.HashSet<Letters> readLetters = new System.Collections.Generic.HashSet<Letters>();
	/// <summary>
	/// Read directly by the MarkerAndStapler and AllPencellersD2 checks in HasFlag.
	/// </summary>
	[JsonInclude]
	public System.Collections.Generic.List<Entity.IDs> apprehended = new System.Collections.Generic.List<Entity.IDs>();

	/// <summary>
	/// Save refreshes this from the player entity's GlobalPosition just before writing.
	/// </summary>
	[JsonInclude]
	public Godot.Vector2 position;
	[JsonInclude]
	public System.Collections.Generic.Dictionary<int, float[]> fishes = new System.Collections.Generic.Dictionary<int, float[]>();
	/// <summary>
	/// Has no JsonInclude, but Newtonsoft, which Save and Clone use, writes public fields whether
	/// or not they carry that attribute, so this still goes into the file. Save fills it from the
	/// current room.
	/// </summary>
	public Room.IDs room;
	/// <summary>
	/// Each "Following" check in HasFlag treats an entity as present if it appears here or if its
	/// position ID is in activeParty.
	/// </summary>
	[JsonInclude]
	public System.Collections.Generic.List<Entity.IDs> followers = new System.Collections.Generic.List<Entity.IDs>();
	[JsonInclude]
	public System.Collections.Generic.List<Room.IDs> trash = new System.Collections.Generic.List<Room.IDs>();
	//rooms saved with save meta
	[JsonInclude]
	public System.Collections.Generic.List<Room.IDs> ksaves = new System.Collections.Generic.List<Room.IDs>();
	//remembered attacks
	//stored per entity
	//uses array [timesAttacked, timesSpared, undone]
	[JsonInclude]
	public System.Collections.Generic.Dictionary<BattleMemory.Bosses, int[]> battleMem = new System.Collections.Generic.Dictionary<BattleMemory.Bosses, int[]>();

	/// <summary>
	/// Newtonsoft calls this parameterless constructor when reading JSON, then fills in members.
	/// Any member missing from the JSON keeps its field initializer: an empty flag set, 100 zeroed
	/// values, gold 2, love 1 and lv 1.
	/// </summary>
	public SaveFile(){
	}
	public const int maxInvDW = 12;
	public const int maxEquip = 48;
	public const int currentVer = 2;

	/// <summary>
	/// A deep copy, made through the same JSON as Save, so a snapshot shares no set, array or list
	/// with the file it was taken from.
	/// </summary>
	public object Clone(){
		// Static fields such as current and lastEntranceId are not serialized, so they are not
		// part of the copy. Callers get an object and must cast it back to SaveFile.
		return JsonConvert.DeserializeObject<SaveFile>(JsonConvert.SerializeObject(this));
	}

	//counts kanako score (affection minus anger)
	public static int KanakoScore(){
		// Also subtracts values[7], which has no named constant. For example, counter 10, anger 3
		// and values[7] 2 give a score of 5.
		return current.values[kanakoCounter] - current.values[kanakoAngry] - current.values[7];
	}

	//checks if save has all flags (and if null)
	public static bool HasFlags(Array<Flags> flags){
		// A null or empty list counts as satisfied, which lets CanDo treat "no conditions" as
		// passing.
		if(flags is null || flags.Count == 0){return true;}
		for (int i=0; i<flags.Count; i++){
			// Goes through HasFlag, so computed flags work here too. It stops at the first flag
			// that is missing.
			if(!HasFlag(flags[i])){return false;}
		}
		return true;
	}

	//for name of current room
	public static string GetRoomName(Room.IDs id = Room.IDs.None){
		// With no argument, or with None, the current room's ID is used.
		if(id == Room.IDs.None){id = Room.current.id;}
		//if texts contains read from texts
		if(Texts.roomNames.TryGetValue(id, out string name)){return name;}
		//in editor mode, display room id, or if its opened in editor play, so you're not confused
		if(Engine.IsEmbeddedInEditor() || Godot.Engine.IsEditorHint() ){return id.ToString();}
		//otherwise display ?? because this is bad
		return "??????";
	}

	/// <summary>
	/// The switch returns early for computed flags; anything without a case, or with a case that
	/// breaks, ends in the set lookup at the bottom. Several cases read live objects (Player, Room,
	/// MemoryGame, Items) rather than the save, so their answer can change without any flag being
	/// added.
	/// </summary>
	public static bool HasFlag(Flags flags){
		//special flags are computed here
			switch (flags){
				case Flags.ALWAYS:{
					return true;
				}
				case Flags.ColeInParty:{
                    // True if position ID 0 is in the active party or the Clover entity is
                    // following.
                    if (current.activeParty.Contains(0) || current.followers.Contains(Entity.IDs.Clover)) { return true; }
                    return false;
                }
				case Flags.C2ArchElevatorPassHint:{
					// Both passes collected but the pass gate not yet done. For example, with
					// ArchivesGotPass1 and ArchivesGotPass2 set and ArchivesPassGate unset, this
					// returns true; once ArchivesPassGate is added it returns false.
					return (current.flags.Contains(Flags.ArchivesGotPass1) && current.flags.Contains(Flags.ArchivesGotPass2) && !current.flags.Contains(Flags.ArchivesPassGate));
				}
				case Flags.FailedMoochQuestD2:{
					// True once AfterDinnerDay2 is set without MoochTalkD2PreNight having happened
					// first.
					return current.flags.Contains(Flags.AfterDinnerDay2) && !current.flags.Contains(Flags.MoochTalkD2PreNight);
				}
				case Flags.NoTPNecklace1:{
					// Requires ChujinFountainSealed and the absence of SpireChest2.
					return current.flags.Contains(Flags.ChujinFountainSealed) && !current.flags.Contains(Flags.SpireChest2);
				}
				case Flags.HatIsOn:{
					// Comes from the player entity's current animation modifier, not from saved
					// data, so it follows whatever the player is wearing right now.
					return Player.entity.animMod == Entity.AnimMods.Hat;
				}
				case Flags.LateNight:{
					// Covers the window between an after-dinner flag and the matching day-end flag
					// on day 1 or day 2. For example, AfterDinnerDay1 set and Day1End unset gives
					// true; once Day1End is added, that half becomes false.
					return (!current.flags.Contains(Flags.Day1End) && current.flags.Contains(Flags.AfterDinnerDay1)) || (!current.flags.Contains(Flags.Day2End) && current.flags.Contains(Flags.AfterDinnerDay2));
				}
				case Flags.ColeSolo:{
					// True only when position ID 0 is first and the only member of the active
					// party.
					return current.activeParty[0] == 0 && current.activeParty.Count == 1;
				}
				case Flags.KanakoFollowing:{
					// Same pattern as the other "Following" cases: a party position ID in
					// activeParty, or the paired entity in followers.
					if(current.activeParty.Contains(1) || current.followers.Contains(Entity.IDs.Kanako)){return true;}
					return false;
				}
				case Flags.AxisFollowing:{
					if(current.activeParty.Contains(2) || current.followers.Contains(Entity.IDs.Axis)){return true;}
					return false;
				}
				case Flags.StephFollowing:{
					if(current.activeParty.Contains(4) || current.followers.Contains(Entity.IDs.Melody)){return true;}
					return false;
				}
				case Flags.JuneFollowing:{
					if(current.activeParty.Contains(3) || current.followers.Contains(Entity.IDs.June)){return true;}
					return false;
				}
				case Flags.GizmoFollowing:{
					if(current.activeParty.Contains(5) || current.followers.Contains(Entity.IDs.Gizmo)){return true;}
					return false;
				}
				case Flags.KanakoSolo:{
					// True only when the active party holds exactly one member with position ID 1.
					return (current.activeParty.Count == 1 && current.activeParty[0] == 1);
				}
				case Flags.KanakoLeading:{
					// Either position ID 1 is first in the active party or actualLeader names
					// Kanako.
					return (current.activeParty[0] == 1 || current.actualLeader == Party.IDs.Kanako);
				}
				case Flags.StillAngryD2:{
					// && binds tighter than ||, so this reads ((KanaViolentCh1 stored and
					// FightMore) or BunBunAltD2) and not KanakoAngryAbortD2. For example,
					// BunBunAltD2 alone makes it true; adding KanakoAngryAbortD2 turns it false
					// regardless of the rest.
					return (current.flags.Contains(Flags.KanaViolentCh1) && HasFlag(Flags.FightMore) || HasFlag(Flags.BunBunAltD2)) && !HasFlag(Flags.KanakoAngryAbortD2);
				}
				case Flags.KanaViolentStart:{
					// Needs anger of at least 7 and at least one anger moment. For example, anger
					// 7 with 0 moments gives false; anger 7 with 1 moment gives true.
					return (current.values[kanakoAngry] >= 7 && !(current.values[angerMoments] < 1));
				}
				case Flags.NULL:{
					return false;
				}
				//inventory checks
				case Flags.HasLetter:{
					// These three inventory checks look only at the light-world item list.
					return current.lwItems.Contains(Items.IDs.RedLetter);
				}
				case Flags.HasNecklace:{
					return current.lwItems.Contains(Items.IDs.KetsukaneHeirloom);
				}
				case Flags.HasTape:{
					return current.lwItems.Contains(Items.IDs.VideoTape);
				}
				case Flags.PartySplit:{
					// True whenever the player instance holds a split entity.
					return !(Player.instance.splitEntity is null);
				}
				case Flags.SpareMore:{
					// For example, spared 4, defeated 3 and 0 anger moments gives true. Any anger
					// moment makes it false even when sparing leads.
					return current.values[sparedTotal] >= current.values[defeatedTotal] && !(current.values[angerMoments] > 0);
				}
				case Flags.FightMore:{
					// Not the exact opposite of SpareMore. With spared 3, defeated 3, one anger
					// moment and Day1End set, SpareMore and FightMore are both false, because the
					// anger-moment clause here only applies before Day1End.
					return (current.values[sparedTotal] < current.values[defeatedTotal]) || (current.values[angerMoments] > 0 && !HasFlag(Flags.Day1End));
				}
				//storage flags
				case Flags.FullStorage:{
					// Each "Full" flag delegates to Items.CheckFull with its own inventory type.
					// Armor maps to Items.Type.Equip, and the dark-world inventory maps to
					// Items.Type.Normal.
					return Items.CheckFull(Items.Type.Storage);
				}
				case Flags.FullWeapon:{
					return Items.CheckFull(Items.Type.Weapon);
				}
				case Flags.FullArmor:{
					return Items.CheckFull(Items.Type.Equip);
				}
				case Flags.FullLInv:{
					return Items.CheckFull(Items.Type.LightWorld);
				}
				case Flags.FullDInv:{
				    return Items.CheckFull(Items.Type.Normal);
				}
				case Flags.InJail:{
				    // True only in the five dark prison rooms listed, judged by the room currently
				    // loaded.
				    return (Room.current.id == Room.IDs.DarkPrisonLeft || Room.current.id == Room.IDs.DarkPrisonMain || Room.current.id == Room.IDs.DarkPrisonNorth || Room.current.id == Room.IDs.DarkPrisonRight || Room.current.id == Room.IDs.DarkPrisonSouth);
				}
				case Flags.InMemoryGame:{
				    // When no memory game instance exists, the null-conditional yields null and
				    // the ?? turns it into false.
				    return MemoryGame.instance?.running ?? false;
				}
				case Flags.AnyApprehended:{
					// Asks BattleMemory rather than reading the apprehended list in this file.
					return (BattleMemory.GetApprehended().Length != 0);
				}
				case Flags.HasGoldBell:{
					return Items.HasItem(Items.IDs.GoldenBell, Items.Type.Equip, true);
				}
				case Flags.MarkerAndStapler:{
					// Both entities must be in the apprehended list.
					return (current.apprehended.Contains(Entity.IDs.Marker) && current.apprehended.Contains(Entity.IDs.Stapler));
				}
				case Flags.AllPencellersD2:{
					// All four listed entity IDs must be in the apprehended list; three out of
					// four gives false.
					return (current.apprehended.Contains(Entity.IDs.Penceller) && current.apprehended.Contains(Entity.IDs.CoolPenceller) && current.apprehended.Contains(Entity.IDs.PencellerRider) && current.apprehended.Contains(Entity.IDs.PinkPenceller));
				}
				

				//below throw to default
				//these are too specialized or dictate overall functions and its much safer to just leave them on the default flag list
				case Flags.KanaViolentCh1:{break;}
				// AddFlag refuses None, so this lookup only finds it if a loaded file already had
				// it in the set.
				case Flags.None:{break;}
				case Flags.IsInDW:{break;}

				
				
			}
		// Plain membership test in the stored HashSet for every flag not answered above.
		return (current.flags.Contains(flags));
	}
	public static void AddMoney(int value){
		// The sum is clamped into 0..9999. For example, 9990 + 20 stores 9999, and 5 - 10 stores
		// 0.
		current.dollars = Mathf.Clamp(current.dollars + value, 0, 9999);
	}
	//adds flag, returns false if its already there
	public static bool AddFlag(Flags flag){
		// HashSet.Add returns false for a flag that is already present, and None is rejected
		// before the set is touched, so true means the set actually grew.
		return (flag != Flags.None && current.flags.Add(flag));
	}
	public static bool CanDo(Array<Flags> spawn, Array<Flags> despawn){
		// Removes None from the caller's own arrays, so the lists passed in are changed. For
		// example, spawn [None] becomes empty and then passes as "no conditions". Spawn must be
		// fully met, while despawn blocks only when all of its flags are present.
		spawn?.Remove(Flags.None);
		despawn?.Remove(Flags.None);
		//true if spawn is null or (empty or has flags)
		if(spawn is null || spawn.Count == 0 || HasFlags(spawn)){
			//true if despawn is null or (empty and doesn't have flags)
			if (despawn is null || despawn.Count == 0){return true;}
			//otherwise
			return !HasFlags(despawn);
		}
		//if false
		return false;
	}

	//saves changes
	public static bool Save(){
		//update position
		current.position = Player.entity.GlobalPosition;
		// These copies into current happen before the write, so current is updated even if the
		// write below fails.
		current.room = Room.current.id;
		current.partyData = Party.GetPartyStats();
		current.lv = Party.party[0].LV;
		try{
			// The file name comes from the slot number. Opening for Write replaces any earlier
			// contents of that slot.
			using (var file = FileAccess.Open("user://Save" + current.slot + ".dat", FileAccess.ModeFlags.Write)){
				// Uses Newtonsoft, the same serializer Clone uses, so a saved file and a clone
				// carry the same members.
				file.StoreString(JsonConvert.SerializeObject(current));
				file.Close();
			}
		}catch{
			// Any exception thrown while opening or writing is swallowed; the caller only sees
			// false.
			return false;
		}
		return true;
	}

	//loads stats stored into save
	public void LoadStats(){
		// Reads this object's partyData, not current's, matching row i to party member i. It
		// relies on the row layout described on partyData.
		for(int i=0; i<Party.party.Count; i++){
			try{
				Party.party[i].HP = partyData[i][0];
				Party.party[i].MAXHP = partyData[i][1];
				Party.party[i].ATKBONUS = partyData[i][2];
				Party.party[i].DEFBONUS = partyData[i][3];
				Party.party[i].LV = partyData[i][4];
				Party.party[i].EQUIP = new int[]{partyData[i][5], partyData[i][6], partyData[i][7]};
				// Rows with only 8 or 9 entries load without title or HP bonus, and those members
				// keep their existing values. Any other failure is caught per member, so a missing
				// or short row leaves that member with whatever was assigned before the failing
				// read.
				if(partyData[i].Length > 8){Party.party[i].title = partyData[i][8];}
                if (partyData[i].Length > 9) { Party.party[i].HPBONUS = partyData[i][9]; }
            }
            catch{}
		}
	}
}
