/*
 * Runs the dialogue box. LoadText parses text files into keyed arrays of TextBlock; GetText,
 * SingleText and TextBlock fill the static `current` list; DoText applies the first block's
 * effects and shows it. _PhysicsProcess then types one character at a time with bleeps and pauses.
 * On confirm it moves to the next block, or on the last block opens a save prompt, a digit entry
 * or a choice menu, follows a `next` key, or ends. End runs any room event, restores paused nodes
 * and player control, emits DiagEnd and invokes callOnEnd. Most state is static and reached
 * through `instance`, so _EnterTree must have run before any text is shown.
 */
using Godot;
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using Collections =  System.Collections.Generic;
using static Texts;

public partial class TextSystem : NinePatchRect {
	[Export] public AnimatedSprite2D portrait;
	[Export] public RichTextLabel text;
	[Export] public RichTextLabel moneyBox;
	/// <summary>
	/// Indexed like lastPrompt (0 left, 1 right, 2 top, 3 bottom). _PhysicsProcess loops over
	/// indices 0 to 3, so at least four labels must be assigned.
	/// </summary>
	[Export] public RichTextLabel[] promptText;
	/// <summary>
	/// Cursor drawn next to the highlighted choice. ksoul drifts towards the block's kprompt choice
	/// instead.
	/// </summary>
	[Export] public Sprite2D soul;
	[Export] public Sprite2D ksoul;

	/// <summary>
	/// Emitted by End after the box is hidden.
	/// </summary>
	[Signal] public delegate void DiagEndEventHandler();
	/// <summary>
	/// Emitted when _PhysicsProcess drops the finished block and shows the next one in `current`.
	/// </summary>
	[Signal] public delegate void DiagAdvanceEventHandler();
	/// <summary>
	/// Emitted by DoText as soon as a block with signal 2 is shown.
	/// </summary>
	[Signal] public delegate void EventNotifierEarlyEventHandler();
	/// <summary>
	/// Emitted once typing reaches the end of a block with signal 1.
	/// </summary>
	[Signal] public delegate void EventNotifierEventHandler();
	/// <summary>
	/// Emitted after a choice or a number entry is confirmed. lastPrompt already holds the result
	/// at that point.
	/// </summary>
	[Signal] public delegate void PromptFinishedEventHandler();

    /// <summary>
    /// Set in _EnterTree. Every static method reaches the nodes through it.
    /// </summary>
    public static TextSystem instance;
	public static Callable callable;
	public static string[] replacers;
	/// <summary>
	/// Copied from the block when its choices open. If it is non-empty, confirming a choice follows
	/// the matching key instead of ending.
	/// </summary>
	public static StringName[] redirects;
 	public static int lastPrompt; // 0 = left, 1 = right, 2 = top, 3 = bottom
	/// <summary>
	/// Set by Routine and cleared by End. GetText only records the save bookkeeping while it is
	/// null.
	/// </summary>
	public static Entity caller;
	/// <summary>
	/// Index of the highlighted choice or digit. -1 means no choice has been picked yet, so the
	/// kprompt choice, if any, is the default.
	/// </summary>
	static int currentPrompt;
    /// <summary>
    /// Time left before the next character is revealed. It is decremented by Main.physisDelta each
    /// tick.
    /// </summary>
    static float wait = 0;
    /// <summary>
    /// Counted down while the box is visible. Advancing and confirming a choice are only accepted
    /// once it reaches zero or below.
    /// </summary>
    static float grace = 0;
	/// <summary>
	/// Set once DoAdvance has done its one-time work for the fully shown block. DoText and End
	/// clear it.
	/// </summary>
	bool advance = false;
	bool stopParty = false;
	/// <summary>
	/// Set by AssignBleep from a bleep entry's fifth element. While it is set, punctuation does not
	/// pause typing.
	/// </summary>
	bool continuous = false;
	/// <summary>
	/// True while the choice menu is open. It also decides the soul cursor's visibility each tick.
	/// </summary>
	static bool inPrompt = false;
	public string currentMes;

    /// <summary>
    /// Live objects built from current[0].mini, kept at the same indices as that list.
    /// </summary>
    Collections.List<MiniText> miniTexts = new();

    /// <summary>
    /// Serves both as the parsed description (text, portraitSprite, pos) and as the live on-screen
    /// object made by GenerateMiniTextObj.
    /// </summary>
    public class MiniText {
        public RichTextLabel textObj;
        public string text;
        public string portraitSprite;
        public AnimatedSprite2D portraitObj;
        public Vector2 pos = miniDefault;
        /// <summary>
        /// Where the sprite starts, 10 px right of pos, before sliding to pos.
        /// </summary>
        public Vector2 startP;

        /// <summary>
        /// Accumulated time, capped near 10. time / 10 is the fraction of the slide from startP to
        /// pos.
        /// </summary>
        public float time;
        public const float defaultTime = 10;
    }

	/// <summary>
	/// When true, DoText stops party movement. End sets it back to true, so clearing it lasts for
	/// one dialogue only.
	/// </summary>
	public static bool overridePlayer = true;
	/// <summary>
	/// Forces a wait of 3 between characters instead of the block's delay.
	/// </summary>
	public static bool slow = false;
	/// <summary>
	/// DoText clears it and the first visible tick sets it. This way the press that opened the
	/// dialogue cannot also advance it on the same tick.
	/// </summary>
	public static bool firstFrame = false;

	/// <summary>
	/// While true, typing continues but no input or instEnd can advance the box.
	/// </summary>
	public static bool lockDiag = false;

	/// <summary>
	/// While it is set, _PhysicsProcess does nothing until the prompt node is freed. Then it
	/// restores Modulate and ends the dialogue.
	/// </summary>
	static SavePrompt savePrompt;

	/// <summary>
	/// Invoked once at the end of End, then cleared.
	/// </summary>
	public Action callOnEnd = null;
	/// <summary>
	/// Null unless a digit entry is open. It holds one duplicated label per digit, with the digit
	/// stored in the "Number" meta.
	/// </summary>
	Collections.List<RichTextLabel> numberPrompt;

	/// <summary>
	/// Places the soul cursor to the left of and below the chosen label.
	/// </summary>
	static readonly Vector2 promptOffset = new Vector2(-8, 8);

	/// <summary>
	/// The text rect without a portrait. The Diag pair below narrows it to leave room for the
	/// portrait.
	/// </summary>
	static readonly Vector2 textDefaultPos = new Vector2(12, 10);
	static readonly Vector2 textDefaultSize = new Vector2(276, 63);

	static readonly Vector2 textDiagPos = new Vector2(73, 10);
	static readonly Vector2 textDiagSize = new Vector2(218, 63);

	static readonly Vector2 miniDefault = new(195, 57);

	/// <summary>
	/// Added to the kprompt label's position to give the centre of ksoul's orbit.
	/// </summary>
	static readonly Vector2 ksouloffset = new Vector2(35, 170);

	static readonly Vector2 screenMiddle = new Vector2(150, -40);

	/// <summary>
	/// The queue of blocks being shown. Index 0 is on screen, and advancing removes from the front.
	/// </summary>
	public static Collections.List<TextBlock> current = new();

	/// <summary>
	/// DoText picks the dw box, text material and shadow when the IsInDW flag is set, and the lw
	/// box otherwise.
	/// </summary>
	static readonly Texture2D dwTex = GD.Load<Texture2D>("res://Sprites/Menus/dwbox.png");
	static readonly Texture2D lwTex = GD.Load<Texture2D>("res://Sprites/Menus/utbox.png");
	static readonly Material DWMat = GD.Load<Material>("res://Materials/TextGradientMat.tres");

	static readonly StringName colorTextOffset = "shader_parameter/Offset";

	/// <summary>
	/// Each value is [stream, pitch scale, optional linear volume, optional bus name or null,
	/// optional bool continuous]. AssignBleep takes the first key the speaker name contains.
	/// </summary>
	static Collections.Dictionary<string, object[]> bleeps = new() {
		{ "Kanako", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/kanakoTalk.wav"), 0.85f, 0.5f }},
		{ "KanaFB", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/kanakoTalk.wav"), 1f, 0.5f, "Reverb" }},

		{ "Warden", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/edTalk.wav"), 0.85f }},

		{ "Bearing", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/aceTalk.wav"), 0.85f }},
		{ "Ceroba", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/cerobaTalk.wav"), 1f }},
		{ "Necklace", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/cerobaTalk.wav"), 0.85f, 0.75f }},
		{ "Chujin", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/chujinTalk.wav"), 1f }},
		{ "Dalv", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/dalvTalk.wav"), 1f }},
		{ "Axis", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/axisTalk.wav"), 1f }},
		{ "June", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/juneTalk.wav"), 1f, 0.9f }},
		{ "Dina", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/dinaTalk.wav"), 0.95f }},
		{ "Martlet", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/martletTalk.wav"), 1f }},
		{ "Starlo", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/starloTalk.wav"), 1f }},
		{ "Melody", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/melodyTalk.wav"), 1f }},
		{ "Ace", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/aceTalk.wav"), 1f }},
		{ "Mooch", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/moochTalk.wav"), 1f }},
		{ "Moray", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/morayTalk.wav"), 1f }},
		{ "Ed", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/edTalk.wav"), 1f }},

		{ systemBleep, new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/SND_TXT2.wav"), 1f }},
		{ "Toast", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/snd_mtt6.wav"), 1f, 1f }},
		{ "Gizmo", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/gizmoTalk.ogg"), 1.2f, 1.0f }},
		{ "Honvich", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/honvichTalk.wav"), 1f, 0.4f }},
		{ "DarkBeing", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/aceTalk.wav"), 0.65f }},

		{ "RangerR", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/ranger1.wav"), 1f }},
		{ "RangerG", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/ranger2.wav"), 1f }},
		{ "RangerB", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/ranger3.wav"), 1f }},

		{ "Rocky", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/rockTalk.wav"), 1f }},
		{ "Thormas", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/dalvTalk.wav"), 1.35f }},

		{ "Pin", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/pinTalk.wav"), 0.8f, 0.9f  }},
		{ "Anme", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/anmeTalk.wav"), 1f, 0.9f, null, true }},

		{ "Syrup", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/dinaTalk.wav"), 1.2f }},
		{ "Bat", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/ranger3.wav"), 1.3f }},
		{ "Joe", new object[]{ GD.Load<AudioStream>("res://Audio/Bleeps/snd_mtt6.wav"), 0.8f }},
	};

	/// <summary>
	/// Each value is [index into Main.keys, BBCode image used when a controller is active].
	/// </summary>
	static Collections.Dictionary<string, object[]> buttonText = new(){
        { "[UP]", new object[]{ 0, "[img]res://Sprites/Menus/Menu Sprites/Buttons/ButtonUp.tres[/img]" }},
        { "[DOWN]", new object[]{ 1, "[img]res://Sprites/Menus/Menu Sprites/Buttons/ButtonDown.tres[/img]" }},
        { "[LEFT]", new object[]{ 2, "[img]res://Sprites/Menus/Menu Sprites/Buttons/ButtonLeft.tres[/img]" }},
        { "[RIGHT]", new object[]{ 3, "[img]res://Sprites/Menus/Menu Sprites/Buttons/ButtonRight.tres[/img]" }},
        { "[INTERACT]", new object[]{ 4, "[img]res://Sprites/Menus/Menu Sprites/Buttons/ButtonA.tres[/img]" }},
        { "[CANCEL]", new object[]{ 5, "[img]res://Sprites/Menus/Menu Sprites/Buttons/ButtonB.tres[/img]" }},
        { "[MENU]", new object[]{ 6, "[img]res://Sprites/Menus/Menu Sprites/Buttons/ButtonX.tres[/img]" }},
	};

	/// <summary>
	/// Same order as the indices in buttonText, plus one eighth sprite with no tag.
	/// </summary>
	public static readonly Texture2D[] buttonSprites = {
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Buttons/ButtonUp.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Buttons/ButtonDown.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Buttons/ButtonLeft.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Buttons/ButtonRight.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Buttons/ButtonA.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Buttons/ButtonB.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Buttons/ButtonX.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Buttons/ButtonY.tres")
	};


	public static AudioStreamPlayer bleepPlayer; // From now on, given the nonexistant need for voice, all talking noises come from this player.
	/// <summary>
	/// The player returned for a block's soundStart or soundEnd. SoundPlaying polls it to hold the
	/// box open.
	/// </summary>
	public static AudioStreamPlayer extraSound;

	static readonly StringName dropShadowColor = new StringName("font_shadow_color");

	/// <summary>
	/// Meta key under which each digit label keeps its current digit.
	/// </summary>
	static readonly StringName nPrompt = "Number";

    static readonly Color shadowColor = new(0, 0, 0.4f);
	
	public static readonly AudioStream defaultBleep = GD.Load<AudioStream>("res://Audio/Bleeps/snd_text.wav");
	public static readonly AudioStream defaultBleep2 = GD.Load<AudioStream>("res://Audio/Bleeps/SND_TXT2.wav");

	/// <summary>
	/// Characters after which IncreaseText pauses and silences the bleep.
	/// </summary>
	static readonly char[] punctuation = [ '.', ',', '?', '!' ];

    /// <summary>
    /// Convenience wrapper that returns the rewritten copy.
    /// </summary>
    public static string SetButtonString(string message) {
        SetButtonString(ref message);
        return message;
    }
    /// <summary>
    /// Each tag found is replaced everywhere. With a controller it becomes the button image;
    /// otherwise it becomes "[Keycode]" of the first event bound to that action. That first event
    /// must be a key event, as it is cast to InputEventKey.
    /// </summary>
    public static void SetButtonString(ref string message) {
        foreach (string tag in buttonText.Keys) {
            if (message.Contains(tag)) {
                if (Main.controller) {
                    message = message.Replace(tag, (string)buttonText[tag][1]);
                } else {
					message = message.Replace(tag, $"[{((InputEventKey)(InputMap.ActionGetEvents(Main.keys[(int)buttonText[tag][0]])[0])).Keycode}]");
				}
            }
        }
    }

	public static void LoadText(in string filename, ref Collections.Dictionary<string, TextBlock[]> dictionary) {
		dictionary.Clear();
        using var file = FileAccess.Open(Texts.textFolder + "/" + filename, FileAccess.ModeFlags.Read);
        // Passing true skips carriage returns, so files with CRLF endings still split into clean
        // lines.
        string[] lines = file.GetAsText(true).Split('\n');
        bool topLock = false;
        for (int i = 0; i < lines.Length; i++) {
            topLock = false;
            if (lines[i].Length > 0 && lines[i][0] == '@') {
                Collections.List<TextBlock> blocks = new();
                string key = lines[i].Remove(0, 1);
                TextBlock block = new();
                if (topLock) {
                    block.top = true;
                }
                // The inner scan reads the key's body. The outer loop still walks these lines
                // afterwards, but only lines starting with '@' begin a new key.
                for (int j = i + 1; j < lines.Length; j++) {
                    if (lines[j] == "END") {
                        blocks.Add(block);
                        break;
                    } else if (lines[j].Length > 0) {
                        if (lines[j][0] == '.') {
                            blocks.Add(block);
                            block = new();
                            // Set by ">top:lock" earlier in the same key, so every later block of
                            // that key also sits at the top.
                            if (topLock) {
                                block.top = true;
                            }
                        } else if (lines[j][0] == '>') {
                            // The command is matched case-insensitively and the arguments keep
                            // their case. For example ">anim:Guard:Wave:shake" gives args ["anim",
                            // "Guard", "Wave", "shake"].
                            string[] args = lines[j].Remove(0, 1).Split(':');
                            string command = args[0].ToLower();
                            switch (command) {
                                case "setflag":
                                case "flag":
									// A second setflag line replaces the first one's list. Each
									// name must be a SaveFile.Flags member or Enum.Parse throws.
									block.setFlags = new();
                                    for (int s = 1; s < args.Length; s++) {
                                        block.setFlags.Add((SaveFile.Flags)Enum.Parse(typeof(SaveFile.Flags), args[s]));
                                    }
                                    break;

                                case "look":
                                case "turn":
                                case "face":
                                    // Stored as [target, direction name or entity name]. DoText
                                    // decides which one it is.
                                    block.turnChar.Add(new string[]{ args[1], args[2] });
                                    break;
                                
                                case "talkanim":
                                    block.talkAnim = (StringName)args[1];
                                    break;
                                case "endanim":
                                    block.endAnim = (StringName)args[1];
                                    break;
                                case "bleep":
                                    block.bleep = args[1];
                                    break;
                                case "portrait":
                                case "p":
                                    block.portrait = (StringName)args[1];
                                    break;
                                
                                case "setvalue":
                                case "value":
                                    // Stored as [index, value, mode], with mode defaulting to 0.
                                    // For example ">value:3:2:1" adds 2 to values[3].
                                    block.setValue.Add(new int[]{ Convert.ToInt32(args[1]), Convert.ToInt32(args[2]), args.Length > 3 ?  Convert.ToInt32(args[3]) : 0 });
                                    break;
                                case "number":
                                    block.inputNumber = Convert.ToInt32(args[1]);
                                    break;

                                case "animshake":
                                case "shakeanim":
                                    // Rewrites the arguments so args[3] is "true" and an optional
                                    // sound in args[4] is kept. ">shakeanim:Guard:Hurt" then
                                    // becomes the entry [Guard, Hurt, true, "snd_wing_ch1.wav"].
                                    if (args.Length > 4) {
                                        args = new[]{ args[0], args[1], args[2], "true", args[4] };
                                    } else {
                                        args = new[]{ args[0], args[1], args[2], "true" };
                                    }
                                    goto case "anim";
                                case "anim":
                                    // Stored as [target, animation, shake, sound file]. Shake is
                                    // true for a third argument of "true" or "shake", and the
                                    // sound defaults when it is absent.
                                    block.anims.Add(new object[]{ (StringName)args[1], (StringName)args[2], args.Length > 3 && (args[3] == "true" || args[3] == "shake"), args.Length > 4 ? args[4] : "snd_wing_ch1.wav" });
                                    break;

                                case "save":
                                case "callsave":
                                    block.callSave = true;
                                    break;

								#pragma warning disable format
                                case "additem": case "item":
                                    // Stored as [item type, item id, count], with count defaulting
                                    // to 1. DoText stops adding once the type is full.
                                    block.addItem.Add(new object[]{ (Items.Type)Enum.Parse(typeof(Items.Type), args[1]), (Items.IDs)Enum.Parse(typeof(Items.IDs), args[2]), args.Length > 3 ? Convert.ToInt32(args[3]) : 1 });
                                    break;

                                case "soultype":
                                    block.soulType = Convert.ToInt32(args[1]);
                                    break;
                                case "showmoney":
                                    block.showMoney = true;
                                    break;
                                case "heal":
                                    block.heal = true;
                                    break;
                                case "mini":
                                    // args[1] is the portrait animation and args[2] is the text.
                                    block.mini.Add(new MiniText(){ 
										text = args[2],
										portraitSprite = args[1]
									});
                                    if (args.Length > 3) {
                                        // Only args[3] is checked, so a position needs both
                                        // coordinates. Without one, pos stays at miniDefault.
                                        block.mini[^1].pos = new Vector2(Convert.ToSingle(args[3]), Convert.ToSingle(args[4]));
                                    }
                                    break;
                                case "changehp":
                                    block.changeHP = Convert.ToInt32(args[1]);
                                    break;
                                case "redirect":
                                    // With only a key, the flag is None, and DoText always takes
                                    // that redirect.
                                    if (args.Length == 2) {
                                        block.redirectOnFlag.Add(new object[]{ SaveFile.Flags.None, args[1] });
                                    } else {
                                        block.redirectOnFlag.Add(new object[]{ (SaveFile.Flags)Enum.Parse(typeof(SaveFile.Flags), args[1]), args[2] });
                                    }
                                    break;
                                case "prompts": case "prompt":
									block.prompts = new string[args.Length-1];
                                    for (int t = 0; t < args.Length-1; t++) {
                                        // "@" inside a choice becomes a line break, since a
                                        // literal newline cannot appear within one line of the
                                        // file.
                                        block.prompts[t] = args[t+1].Replace("@", "\n");
                                    }
                                    break;
                                case "promptkeep":
                                    block.keepTextOnPrompt = true;
                                    goto case "prompts";
                                case "presult": case "predirect": case "promptredirect": case "promptresult":
                                    // Parallel to prompts. The confirmed choice's index picks the
                                    // key to follow.
                                    block.redirects = new StringName[args.Length-1];
                                    for (int x = 0; x < args.Length-1; x++) {
                                        block.redirects[x] = args[x+1];
                                    }
                                    break;
                                case "promptneed":
									block.promptReq = new Godot.Collections.Array<SaveFile.Flags>();
                                    for (int y = 0; y < args.Length-1; y++) {
                                        // Entries of two characters or fewer, or unknown names,
                                        // become None. This lets a short placeholder keep later
                                        // entries aligned with their prompt indices.
                                        if (args[y+1].Length > 2 && Enum.TryParse(args[y+1], true, out SaveFile.Flags f)) {
                                            block.promptReq.Add(f);
                                        } else {
                                            block.promptReq.Add(SaveFile.Flags.None);
                                        }
                                    }
                                    break;
                                case "promptlimit":
									block.promptLimit = new Godot.Collections.Array<SaveFile.Flags>();
                                    for (int z = 0; z < args.Length-1; z++) {
                                        if (args[z+1].Length > 2 && Enum.TryParse(args[z+1], true, out SaveFile.Flags f)) {
                                            block.promptLimit.Add(f);
                                        } else {
                                            block.promptLimit.Add(SaveFile.Flags.None);
                                        }
                                    }
                                    break;
                                case "hide":
                                    block.hide = true;
                                    break;
                                case "hidebg":
                                    block.noBG = true;
                                    break;
                                case "slow":
                                    // With no number, the per-character delay is 3.
                                    block.delay = args.Length == 1 ? 3 : Convert.ToInt32(args[1]);
                                    break;
                                
                                case "event": case "callevent":
                                    // [eventPointers index:]method name, run on the room by End().
                                    block.callEvent = new object[]{ args.Length > 2 ? Convert.ToInt32(args[1]) : 0, args[^1] };
                                    break;

                                case "instant":
                                    block.instant = true;
                                    break;
                                case "instend":
                                    block.instEnd = true;
                                    break;
                                
                                case "sound": case "soundstart":
                                    block.soundStart = args[1];
                                    // "wait" makes the box stay open until that sound finishes
                                    // (see SoundPlaying).
                                    if (args.Length > 2 && args[2] == "wait") {
                                        block.waitSound = true;
                                    }
                                    break;
                                case "soundend":
                                    block.soundEnd = args[1];
                                    if (args.Length > 2 && args[2] == "wait") {
                                        block.waitSound = true;
                                    }
                                    break;
								#pragma warning restore format

                                case "tc":
                                    block.getTalker = "caller";
                                    break;
                                case "talk":
                                    block.getTalker = args[1];
                                    break;
                                
                                case "top":
                                    block.top = true;
                                    // ">top:lock" also moves every following block of this key to
                                    // the top.
                                    if (args.Length > 1 && args[1] == "lock") {
                                        topLock = true;
                                    }
                                    break;
                                
                                case "mapflag": case "setmap": case "setmapflag":
                                    for (int bp = 1; bp < args.Length; bp++) {
                                        block.setMapFlag.Add((StringName)args[bp]);
                                    }
                                    break;
                                case "redirectmap":
                                    // Stored as [room temp flag, key]. DoText jumps to the key if
                                    // the room has that flag.
                                    block.redirectOnMapFlag = new[]{ args[1], args[2] };
                                    break;

                                case "camshake":
                                    // The defaults are 5 and 1 when arguments are omitted.
                                    if (args.Length == 1) {
                                        block.camShake = new int[]{ 5,  1 };
                                    } else if (args.Length == 2) {
                                        block.camShake = new int[]{ Convert.ToInt32(args[1]), 1 };
                                    } else {
                                        block.camShake = new int[]{ Convert.ToInt32(args[1]), Convert.ToInt32(args[2]) };
                                    }
                                    break;
                                case "signal":
                                    // 1 emits EventNotifier when typing finishes; 2 emits
                                    // EventNotifierEarly when the block appears.
                                    block.signal = 1;
                                    break;
                                case "signalearly":
                                case "earlysignal":
                                    block.signal = 2;
                                    break;
                                
                                case "kprompt":
                                    // The choice index that ksoul moves towards and that is
                                    // highlighted before the player picks.
                                    block.kprompt = Convert.ToInt32(args[1]);
                                    break;

                                default:
                                    break;
                            }
                        } else {
                            // "[shake]" becomes a BBCode shake tag. Following lines are joined
                            // with newlines until a blank, ".", ">" or END line, and j skips the
                            // lines consumed.
                            string text = lines[j].Replace(shakeFind, "[shake level=6 rate=7]");
                            int line = 0;
                            for (int k = j+1; k < lines.Length; k++) {
                                if (lines[k].Length == 0 || lines[k][0] == '.' || lines[k][0] == '>' || lines[k] == "END") {
                                    break;
                                } else {
                                    text = text + "\n" + lines[k].Replace(shakeFind, "[shake level=6 rate=7]");
                                    line++;
                                }
                            }
                            block.text = text;
                            j += line;
                        }
                    }
                }
                // The first definition of a key wins. Later duplicates are only reported.
                if (!dictionary.ContainsKey(key)) {
                    dictionary.Add(key, blocks.ToArray());
                } else {
                    GD.Print("Text key " + key + " from file " + filename + " already registered before");
                }
            }
        }
    }
	
    public override void _EnterTree() {
        instance = this;
        Visible = false;
        // Draws the box above other canvas items.
        ZIndex = 4096;

		// The player is static, so it outlives a single box. A new one is made only when the
		// previous one has been freed.
		if (!IsInstanceValid(bleepPlayer)) {
			AddChild(bleepPlayer = new AudioStreamPlayer(){
				Bus = "Sound"
			});
		}
    }

	/// <summary>
	/// The first call, with a digit count, builds the labels. Later calls with the default -1 only
	/// redraw them. Every call plays the scroll sound.
	/// </summary>
	void UpdateNumberInput(int amt = -1) {
		Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]); // Select sound
		if (numberPrompt is null) {
			currentPrompt = 0;
			text.Text = "";
			numberPrompt = new();
			for (int i = 0; i < amt; i++) {
				var digit = (RichTextLabel)text.Duplicate();
				numberPrompt.Add(digit);
				AddChild(digit);
				numberPrompt[i].SetMeta(nPrompt, 0);
				// Digits are centred on x = 160, 20 px apart. For 3 digits: 160 - 30 = 130, giving
				// 130, 150 and 170.
				numberPrompt[i].Position = new Vector2(160 - (20 * amt / 2f) + (i * 20), 10);
			}
		}
		for (int i = 0; i < numberPrompt.Count; i++) {
			if (i == currentPrompt) {
				// The selected digit gets arrows above and below it. The others get a leading
				// newline so their digits line up on the middle row.
				numberPrompt[i].Text = $"[img=8]res://Sprites/Menus/Menu Sprites/ArrowUp.tres[/img]\n{numberPrompt[i].GetMeta(nPrompt).AsInt32()}\n[img=8]res://Sprites/Menus/Menu Sprites/Arrow.tres[/img]";
			} else {
				numberPrompt[i].Text = $"\n{numberPrompt[i].GetMeta(nPrompt).AsInt32()}";
			}
		}
	}

    public override void _PhysicsProcess(double delta) {
        // Modulate was cleared when the save prompt opened, so the box stays invisible until the
        // prompt node is gone.
        if (savePrompt is not null) {
            if (!IsInstanceValid(savePrompt)) {
                savePrompt = null;
                Modulate = Main.colorWhite;
                CallDeferred(MethodName.End);
            }
            return;
        }

        if (Visible) {
			soul.Visible = inPrompt;
			if (grace > 0) {
				grace -= Main.physisDelta;
			}
			if (numberPrompt is not null) {
				// Up and down wrap the digit within 0 to 9. Left and right stop at the ends
				// without wrapping.
				if (Input.IsActionJustPressed(Main.keys[1])) { // Down
					int digit = numberPrompt[currentPrompt].GetMeta(nPrompt).AsInt32();
					digit--;
					if (digit < 0) {
						digit = 9;
					}
					numberPrompt[currentPrompt].SetMeta(nPrompt, digit);
					UpdateNumberInput();
				} else if (Input.IsActionJustPressed(Main.keys[0])) { // Up
					int digit = numberPrompt[currentPrompt].GetMeta(nPrompt).AsInt32();
					digit++;
					if (digit > 9) {
						digit = 0;
					}
					numberPrompt[currentPrompt].SetMeta(nPrompt, digit);
					UpdateNumberInput();
				} else if (Input.IsActionJustPressed(Main.keys[2])) { // Left
					if (currentPrompt > 0) {
						currentPrompt--;
					}
					UpdateNumberInput();
				} else if (Input.IsActionJustPressed(Main.keys[3])) { // Right
					if (currentPrompt < numberPrompt.Count-1) {
						currentPrompt++;
					}
					UpdateNumberInput();
				} else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm])) { // Confirm
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					// The digits are joined in order and parsed. For example 0, 4, 2 gives "042",
					// so lastPrompt is 42.
					string digits = "";
					for (int i = 0; i < numberPrompt.Count; i++) {
						digits += numberPrompt[i].GetMeta(nPrompt).AsInt32().ToString();
						numberPrompt[i].QueueFree();
					}
					lastPrompt = Convert.ToInt32(digits);
					numberPrompt = null;
					EmitSignal(SignalName.PromptFinished);
					CallDeferred(MethodName.End);
				}
				// While digit entry is open, nothing below runs.
				return;
			}
			if (inPrompt) {
				if (current[0].kprompt > -1 && ksoul.Visible) { // Move towards prompt
					// The angle grows half a degree per frame. ksoul eases towards an ellipse (40
					// by 20 px) around the kprompt label.
					float degrees = (float)Main.frameCount / (float)2;
					float angle = Mathf.DegToRad(degrees); // Godot Sine / Cosine take radians, not degrees
					ksoul.Position = ksoul.Position.Lerp(promptText[current[0].kprompt].Position + ksouloffset + new Vector2(Mathf.Cos(angle) * 40, Mathf.Sin(angle) * 20), Main.deltaTime * 0.1f);
				}
				text.VisibleCharacters = int.MaxValue;

				if (currentPrompt > -1) {
					soul.Position = promptText[currentPrompt].Position + promptOffset;
				}

				for (int i = 0; i < 4; i++) { // Color Prompts
					// Before any move, the kprompt choice is highlighted as the default.
					if (i == currentPrompt || (currentPrompt == -1 && current[0].kprompt == i)) {
						promptText[i].Modulate = Main.colorYellow;
					} else {
						promptText[i].Modulate = Main.colorWhite;
					}
				}

				if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm])) { // Prompt Confirm
					// Confirm needs either a picked choice or a kprompt default. With neither, it
					// is ignored.
					if (currentPrompt > -1 || (currentPrompt == -1 && current[0].kprompt > -1)) {
						if (grace <= 0) {
							if (currentPrompt == -1 && current[0].kprompt > -1) {
								currentPrompt = current[0].kprompt;
							}
							ksoul.Visible = false;
							Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
							inPrompt = false;
							lastPrompt = currentPrompt;
							for (int i = 0; i < 4; i++) {
								promptText[i].Visible = false;
							}
							if (redirects?.Length > 0) { // Check if this prompt has a redirect, if true, follow the redirect.
								TalkerIdle(false);
								GetText(current[0].redirects[lastPrompt]);
							} else {
								this.CallDeferred(MethodName.End);
							}
							// Emitted after GetText or the deferred End is queued, so lastPrompt
							// is already set for listeners.
							EmitSignal(SignalName.PromptFinished);
							return;
						}
					}
				}

				// Up and down need that choice to exist, be non-empty and be visible. Left and
				// right select 0 or 1 without checking.
				if (Input.IsActionJustPressed(Main.keys[0]) && current[0].prompts.Length >= 3 && current[0].prompts[2]?.Length > 0 && promptText[2].Visible) { // Up
					currentPrompt = 2;
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				} else if (Input.IsActionJustPressed(Main.keys[1]) && current[0].prompts.Length >= 4 && current[0].prompts[3]?.Length > 0 && promptText[3].Visible) { // Down
					currentPrompt = 3;
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				} else if (Input.IsActionJustPressed(Main.keys[2])) { // Left
					currentPrompt = 0;
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				} else if (Input.IsActionJustPressed(Main.keys[3])) { // Right
					currentPrompt = 1;
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				}
			} else {
				if (text.VisibleRatio < 1) { // Once the text starts...
					advance = false;
					// Holding the skip key reveals the whole block at once.
					if (Input.IsActionPressed(Main.keys[6])) { //Skip Text
						text.VisibleRatio = 9999;
						DoAdvance();
						return;
					} else {
						if (wait > 0) {
							wait -= Main.physisDelta;
						} else {
							IncreaseText();
							if (current[0].signal == 1) {
								if (text.VisibleRatio >= 1) {
									EmitSignal(SignalName.EventNotifier);
								}
							}
						}
					}
				} else {
					// Once fully shown, DoAdvance does its one-time work and DoMiniText keeps
					// animating every tick.
					DoAdvance();
					DoMiniText();
				}
				// A block sound marked "wait" holds the box open while it plays.
				if (SoundPlaying()) {
					return;
				}
				if (lockDiag) {
					return;
				}
				if (firstFrame && grace <= 0) {
					// instEnd advances with no input as soon as the text is fully shown.
					if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm])
					 || Input.IsActionJustPressed(Main.keys[5])
					 || current[0].instEnd
					 || Input.IsActionPressed(Main.keys[6])) { // Advance past diag branch
						advance = false;
						// A fully shown block advances. One that is past 10% shown is revealed in
						// full instead.
						if (text.VisibleRatio >= 1) {
							if (current.Count > 1) {
								current.RemoveAt(0);
								instance.EmitSignal(SignalName.DiagAdvance);
								DoText();
								return;
							} else {
								// The last block checks in order: save prompt, digit entry,
								// choices, a `next` key, then End.
								if (current[0].callSave) {
									Modulate = Main.colorClear;
									CameraController.instance.ui.AddChild(savePrompt = GD.Load<PackedScene>("res://Objects/UI/SavePrompt.tscn").Instantiate<SavePrompt>());
									if (bleepPlayer.Playing) {
										bleepPlayer.Stop();
									}
								} else if (current[0].inputNumber > -1) {
									DestroyMiniText();
									UpdateNumberInput(current[0].inputNumber);
								} else if (current[0].prompts != null) {
									DestroyMiniText();
									// The soul is white and upside down when the controlled
									// character is Entity.IDs.Kanako or the block asks for
									// soulType 1. Otherwise it is yellow and upright.
									if (Player.instance.controlling.id == Entity.IDs.Kanako || current[0].soulType == 1) {
										instance.soul.RotationDegrees = 180;
										instance.soul.Modulate = Main.colorWhite;
									} else {
										instance.soul.RotationDegrees = 0;
										instance.soul.Modulate = Main.colorYellow;
									}
									bleepPlayer.Stop();
									inPrompt = true;
									currentPrompt = -1;
									// ksoul starts on screen at the following party member's soul
									// and then drifts towards the default choice.
									if (current[0].kprompt > -1 && SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing)) {
										var kanako = Party.GetOWEntityByID(Entity.IDs.Kanako);
										instance.ksoul.Position = CameraController.GetViewportPoint(kanako.soul ?? kanako.GetNode<Node2D>("Soul")) + CameraController.instance.Offset;
										instance.ksoul.Visible = true;
										Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]); // Select Sound
									}
									soul.Position = new Vector2(149, 39);
									redirects = current[0].redirects;
									// The portrait stays only if it was already visible and the
									// block keeps its text.
									portrait.Visible = portrait.Visible && current[0].keepTextOnPrompt;
									TalkerIdle(false);
									if (!current[0].keepTextOnPrompt) {
										text.Text = "";
									}
									for (int t = 0; t < 4; t++) {
										promptText[t].Visible = t < current[0].prompts.Length;
										if (promptText[t].Visible) {
											if (current[0].promptReq?.Count > 0 || current[0].promptLimit?.Count > 0) {
												// A choice whose requirement or limit entry fails
												// CanDo stays hidden. The entries are indexed by
												// choice, so those lists must be at least as long as
												// prompts.
												if (!SaveFile.CanDo(current[0].promptReq == null ? null : new Godot.Collections.Array<SaveFile.Flags>(){ current[0].promptReq[t] }, current[0].promptLimit == null ? null : new Godot.Collections.Array<SaveFile.Flags>(){ current[0].promptLimit[t] })) {	
													promptText[t].Visible = false;
													continue;
												}
											}
											if (t == 1) {
												var lines = current[0].prompts[t].Split('\n');
												int longest = 0;
												for (int u = 0; u < lines.Length; u++) {
													if (lines[u].Length > longest) {
														longest = lines[u].Length;
													}
												}
												// Longest line clamped to 12. The right choice moves
												// left as its text grows: Lerp(270, 193, longest /
												// 12), so 6 characters gives 231.5 and 12 or more
												// gives 193.
												longest = Math.Min(12, longest);
												promptText[t].Position = new Vector2(Mathf.Lerp(270, 193, (float)longest / 12), promptText[t].Position.Y);
											}
											promptText[t].Text = current[0].prompts[t];
											if (t < 2) {
												// Left and right choices with more than two lines
												// move up to y = 10; shorter ones sit at y = 27.
												if (promptText[t].GetLineCount() > 2) {
													promptText[t].Position = new Vector2(promptText[t].Position.X, 10);
												} else {
													promptText[t].Position = new Vector2(promptText[t].Position.X, 27);
												}
											}
										}
									}
								} else if (current[0].next?.ToString().Length > 1) {
									if (SaveFile.CanDo(current[0].nextFlags, current[0].nextLimitFlags)) {
										GetText(current[0].next);
										return;
									} else {
										CallDeferred(MethodName.End);
									}
								} else {
									CallDeferred(MethodName.End);
								}
							}
						} else if (text.VisibleRatio > 0.1f) {
							text.VisibleRatio = 999;
						}
					}
				}
				// This runs whether or not the text was already complete. It only forces the
				// reveal.
				if (Input.IsActionJustPressed(Main.keys[6]) || Input.IsActionPressed(Main.keys[5])) { // Hold down to speed up, holding menu skips text like in UT // Also have menu skip text in general
					text.VisibleRatio = 999;
				}
				// Set after the first visible tick, so the next tick may accept input.
				firstFrame = true;
			}
        }
    }

	/// <summary>
	/// Reveals one character per call. It also sets the wait before the next one, and the bleep
	/// restarts whenever it has stopped.
	/// </summary>
	void IncreaseText() {
		if (!bleepPlayer.Playing) {
			bleepPlayer.Play();
		}
		string parsedText = text.GetParsedText();
		char currentLetter = parsedText[text.VisibleCharacters];
		// A punctuation mark pauses for 10 and stops the bleep. When the next-character check
		// applies, a mark followed by another mark does not pause, so "?!" pauses once, after "!".
		if (!continuous && punctuation.Contains(currentLetter) && ((parsedText.Length >= text.GetTotalCharacterCount()) || !punctuation.Contains(parsedText[text.VisibleCharacters+1]))) {
			wait = 10;
			bleepPlayer.Stop();
		} else {
			if (slow) {
				wait = 3;
			} else if (currentLetter != ' ' && currentLetter != '\n' && currentLetter != '*') {
				wait = current[0].delay;
			}
		}
		text.VisibleCharacters++;
	}

	/// <summary>
	/// Runs once per shown block. It returns the talker to idle, stops the portrait and the bleep,
	/// and plays soundEnd only if the bleep was still playing.
	/// </summary>
	void DoAdvance() {
		if (!advance) {
			TalkerIdle(false);
			portrait.Stop();
			if (bleepPlayer.Playing && current[0].soundEnd?.Length > 1) {
				extraSound = Audio.PlaySound(current[0].soundEnd);
			}
			bleepPlayer.Stop();
			advance = true;
			GC.Collect();
		}
	}

	static bool SoundPlaying() {
		// True only while the block's extra sound is playing and the block asked to wait for it.
		return IsInstanceValid(extraSound) && extraSound.Playing && current[0].waitSound;
	}

    /// <summary>
    /// False ends the talking animation; true starts it. It does nothing unless the current block
    /// has a valid talker with an animation player.
    /// </summary>
    static void TalkerIdle(bool talk) {
		if (current is null || current.Count == 0 || !IsInstanceValid(current[0].talking) || !IsInstanceValid(current[0].talking.anim)) {
			return;
		}
		if (!talk) {
			// An endAnim longer than two characters is played if it exists. Otherwise "Talk"
			// returns to "Idle", and any other name has "Talk" removed, for example "LeftTalk"
			// becomes "Left".
			if (current[0].endAnim?.ToString().Length > 2 && !current[0].endAnim.IsEmpty) {
				if (current[0].talking.anim.HasAnimation(current[0].endAnim)) {
					current[0].talking.anim.Play(current[0].endAnim);
				}
			} else {
				if (current[0].talking.anim.AssignedAnimation == talkString) {
					current[0].talking.anim.Play(idleAnim);
				} else {
					current[0].talking.anim.Play(current[0].talking.anim.AssignedAnimation.Replace(talkString, "")); // Stop talking
				}
			}
		} else {
			// The base animation is kept without "Talk". With talkAnim "Talk" and base "Left", the
			// chosen animation is "LeftTalk". If it is missing, plain "Talk" is tried.
			current[0].talking.lastAnim = current[0].talking.anim.AssignedAnimation;
			if (current[0].talking.lastAnim.Contains(talkString)) {
				current[0].talking.lastAnim = current[0].talking.lastAnim.Replace(talkString, "");
			}
			string chosen;
			if (current[0].talking.talkOverride?.Length > 2) {
				chosen = current[0].talking.talkOverride;
			} else if (current[0].talkAnim?.ToString().Length > 2) {
				chosen = current[0].talking.lastAnim + (string)current[0].talkAnim;
			} else {
				chosen = talkString;
			}
			if (current[0].talking.anim.HasAnimation(chosen)) {
				current[0].talking.anim.Play((StringName)chosen);
			} else {
				if (current[0].talking.anim.HasAnimation(talkString)) {
					current[0].talking.anim.Play(talkString);
				}
			}
		}
    }
    /// <summary>
    /// Builds the mini texts once per block, while the list is empty. Each tick it then slides each
    /// one from startP to pos over 10 time units and fades it towards white.
    /// </summary>
    static void DoMiniText() {
        if (current[0].mini?.Count > 0) {
            if (instance.miniTexts.Count == 0) {
                for (int i = 0; i < current[0].mini.Count; i++) {
                    instance.miniTexts.Add(GenerateMiniTextObj(current[0].mini[i]));
                }
            }
            for (int i = 0; i < current[0].mini.Count; i++) {
                if (instance.miniTexts[i].time < 10) {
                    instance.miniTexts[i].time += Main.deltaTime;
                }
                instance.miniTexts[i].portraitObj.Position = instance.miniTexts[i].startP.Lerp(instance.miniTexts[i].pos, Mathf.Min(instance.miniTexts[i].time / 10, 1));
                instance.miniTexts[i].portraitObj.Modulate = instance.miniTexts[i].portraitObj.Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.1f);
            }
        }
    }
	/// <summary>
	/// The scene's first child must be a RichTextLabel. Play then Stop leaves the portrait on its
	/// first frame. With invisible, the sprite starts clear and DoMiniText fades it in.
	/// </summary>
	public static MiniText GenerateMiniTextObj(in MiniText source, in bool invisible = true) {
        var sprite = miniTextObj.Instantiate<AnimatedSprite2D>();
        instance.AddChild(sprite);
        var mini = new MiniText(){
			portraitObj = sprite,
			textObj = sprite.GetChild<RichTextLabel>(0),
			startP = source.pos + (Vector2.Right * 10),
			pos = source.pos
        };
        mini.textObj.Text = source.text;
        // "BLANK" or "null" hides only the sprite's own drawing; its text child still shows.
        if (source.portraitSprite == blankString || source.portraitSprite == nullString) {
            sprite.SelfModulate = Main.colorClear;
        } else {
            sprite.Play(source.portraitSprite);
			sprite.Stop();
        }
        sprite.Position = mini.startP;
	    if (invisible) {
            sprite.Modulate = Main.colorClear;
        }
		return mini;
	}
    /// <summary>
    /// Frees every live mini text. Called before each new block, digit entry or choice menu.
    /// </summary>
    static void DestroyMiniText() {
        if (instance.miniTexts?.Count > 0) {
            for (int i = 0; i < instance.miniTexts.Count; i++) {
                instance.miniTexts[i].portraitObj.QueueFree();
            }
            instance.miniTexts.Clear();
		}
	}

	/// <summary>
	/// A coroutine that shows a key and yields each frame until the box is hidden. The caller is
	/// only replaced when one is given.
	/// </summary>
	public static IEnumerator Routine(string key, Entity caller = null) {
		if (caller != null) {
			TextSystem.caller = caller;
		}
		GetText(key);
		while (instance.Visible) {
			yield return null;
		}
	}

	/// <summary>
	/// Replaces `current` with the blocks for the key and shows the first.
	/// </summary>
	public static void GetText(in string key) {
		TextSystem.current.Clear();
		TextSystem.current.AddRange(Texts.FindDiag(key));
		// A key containing "Trash" records the current room id in the save's trash list.
		if (key.Contains(trashString)) {
			SaveFile.current.trash.Add(Room.current.id);
		}
		// A save key shown with no caller while party slots 0 and 1 are both active is recorded
		// once per room. The room also gets a "Saved" temp flag.
		if (caller is null && SaveFile.current.activeParty.Contains(0) && SaveFile.current.activeParty.Contains(1) && !SaveFile.current.ksaves.Contains(Room.current.id) && key.Contains(saveString)) {
			Room.current.tempFlags.Add("Saved");
			SaveFile.current.ksaves.Add(Room.current.id);
		}
		DoText();
	}

	/// <summary>
	/// Puts current[0] on screen. Its redirects are followed first; then its flags, values, items,
	/// turns and animations are applied, and the box, portrait, bleep and sounds are set up for
	/// _PhysicsProcess to type.
	/// </summary>
	static void DoText() {
		TextBlock block = current[0];
		// A redirect calls GetText, which replaces `current`, so this block's own effects and text
		// are skipped.
		foreach (object[] redirect in block.redirectOnFlag) {
			if ((SaveFile.Flags)redirect[0] == SaveFile.Flags.None || SaveFile.HasFlag((SaveFile.Flags)redirect[0])) {
				GetText((string)redirect[1]);
				return;
			}
		}
		if (block.redirectOnMapFlag != null && Room.current != null && Room.current.tempFlags.Contains(block.redirectOnMapFlag[0])) {
			GetText(block.redirectOnMapFlag[1]);
			return;
		}

		if (block.setFlags != null) {
			foreach (SaveFile.Flags flag in block.setFlags) {
				SaveFile.AddFlag(flag);
			}
		}
		foreach (StringName mapFlag in block.setMapFlag) {
			Room.current.tempFlags.Add(mapFlag);
		}
		// [index, value, mode]: mode 1 adds to the value, anything else sets it.
		foreach (int[] value in block.setValue) {
			// With values[3] = 5, [3, 2, 1] gives 7 and [3, 2, 0] gives 2.
			SaveFile.current.values[value[0]] = (value[2] == 1 ? SaveFile.current.values[value[0]] : 0) + value[1];
		}
		foreach (object[] item in block.addItem) {
			for (int n = 0; n < (int)item[2] && !Items.CheckFull((Items.Type)item[0]); n++) {
				Items.AddItem((Items.IDs)item[1], (Items.Type)item[0]);
			}
		}
		if (block.changeHP != 0) {
			Party.ChangeHP(block.changeHP, true);
		}
		if (block.heal) {
			Party.Heal();
		}
		// "party" targets the whole party, any other name goes through Room.GetEntity.
		foreach (string[] turn in block.turnChar) {
			// The second field is read first as a direction. Failing that, it is read as an entity
			// to face.
			if (Enum.TryParse(turn[1], true, out Entity.Direction dir)) {
				if (turn[0] == partyString) {
					Party.LookAt(dir);
				} else {
					Room.GetEntity(turn[0])?.LookAt(dir);
				}
			} else if (Room.GetEntity(turn[1]) is Entity look) {
				if (turn[0] == partyString) {
					Party.LookAt(look.GlobalPosition);
				} else {
					Room.GetEntity(turn[0])?.LookAt(look.GlobalPosition);
				}
			}
		}
		foreach (object[] animEntry in block.anims) {
			if (animEntry[0].ToString() == partyString) {
				Party.PlayAnim((StringName)animEntry[1]);
			} else if (Room.GetEntity(animEntry[0].ToString()) is Entity entity) {
				if ((bool)animEntry[2]) {
					entity.ShakeAnimChange((StringName)animEntry[1], sound: (string)animEntry[3]);
				} else {
					entity.anim.Play((StringName)animEntry[1]);
				}
			}
		}
		if (block.camShake != null) {
			CameraController.Shake(block.camShake[0], block.camShake[1]);
		}
		if (block.getTalker != null) {
			block.talking = Room.GetEntity(block.getTalker);
		}
		if (overridePlayer && IsInstanceValid(Player.instance)) {
			Party.StopMoving();
		}
		// Listed nodes stop processing while the box is up. End sets them back to Inherit.
		if (Room.current?.stopOnDiag?.Length > 0) {
			for (int i = 0; i < Room.current.stopOnDiag.Length; i++) {
				Room.current.stopOnDiag[i].ProcessMode = ProcessModeEnum.Disabled;
			}
		}

		bool dw = SaveFile.HasFlag(SaveFile.Flags.IsInDW);
		// Tags, when present, replace the plain text.
		string message = block.tags != null ? string.Concat(block.tags) : block.text ?? "";
		// "@m50" becomes "$50", or "D$50" in the dw. "@v3" becomes the number stored in values[3].
		message = Regex.Replace(message, regex["money"], m => (dw ? "D$" : "$") + m.Groups[2].Value);
		message = Regex.Replace(message, regex["var"], m => SaveFile.current.values[Convert.ToInt32(m.Groups[2].Value)].ToString());
		SetButtonString(ref message);

		DestroyMiniText();
		instance.Texture = dw ? dwTex : lwTex;
		instance.text.Material = dw ? DWMat : null;
		instance.text.AddThemeColorOverride(dropShadowColor, dw ? shadowColor : Main.colorClearB);
		// topY -115 puts the box at the top; bottomY 40 puts it at the bottom.
		instance.Position = new Vector2(instance.Position.X, block.top ? topY : bottomY);
		instance.Modulate = block.hide ? Main.colorClear : Main.colorWhite;
		instance.SelfModulate = block.noBG ? Main.colorClear : Main.colorWhite;
		instance.moneyBox.Visible = block.showMoney;
		if (block.showMoney) {
			instance.moneyBox.Text = dw ? " D$ " + SaveFile.current.dollars : " $ " + SaveFile.current.gold;
		}
		for (int i = 0; i < instance.promptText.Length; i++) {
			instance.promptText[i].Visible = false;
		}
		instance.soul.Visible = false;
		instance.ksoul.Visible = false;

		bool face = block.portrait != null && !block.portrait.IsEmpty;
		instance.portrait.Visible = face;
		if (face) {
			instance.portrait.Play(block.portrait);
		}
		instance.text.Position = face ? textDiagPos : textDefaultPos;
		instance.text.Size = face ? textDiagSize : textDefaultSize;
		instance.text.Text = message;
		// An empty block has nothing to type, so it counts as shown.
		instance.text.VisibleRatio = block.instant || message.Length == 0 ? 1 : 0;

		// The bleep follows the block's own bleep, else the portrait, else the talker's name.
		instance.continuous = false;
		// Starts at full volume. AssignBleep lowers it only when the matched entry gives a volume.
		float volume = 1;
		AssignBleep(block.bleep ?? (face ? (string)block.portrait : block.talking?.Name), ref volume);
		if (block.soundStart?.Length > 1) {
			extraSound = Audio.PlaySound(block.soundStart);
		}

		// Clearing these lets the new block type from its first character and ignore input for one
		// tick.
		wait = 0;
		inPrompt = false;
		instance.advance = false;
		firstFrame = false;
		instance.Visible = true;
		// Runs after the box is shown, so the talker animates while the text types.
		TalkerIdle(true);
		if (block.signal == 2) {
			instance.EmitSignal(SignalName.EventNotifierEarly);
		}
	}

	/// <summary>
	/// Closes the dialogue. It reads current[0] first, so the finished block's event runs before
	/// anything is reset.
	/// </summary>
	public static void End() {
		if (current[0].callEvent != null) {
			Room.current.DoEvent((int)current[0].callEvent[0], (string)current[0].callEvent[1]);
		}
		TalkerIdle(false);
        for (int i = 0; i < instance.promptText.Length; i++) {
            instance.promptText[i].Modulate = Main.colorWhite;
        }
		caller = null;
		// Player interaction only ends when no event is running or the running one is done.
		if (Main.inEvent is null || Main.inEvent.done) {
			if (IsInstanceValid(Player.instance)) {
				Player.instance.EndInteraction();
			}
		}
		instance.Visible = false;
		instance.EmitSignal(SignalName.DiagEnd);
		if (Room.current?.stopOnDiag?.Length > 0) {
			for (int i = 0; i < Room.current.stopOnDiag.Length; i++) {
				Room.current.stopOnDiag[i].ProcessMode = ProcessModeEnum.Inherit;
			}
		}
		instance.soul.Visible = false;
		bleepPlayer.Stop();
		bleepPlayer.PitchScale = 1;
		// LinearToDb(1) is 0 dB, which undoes any bleep volume a block set.
		bleepPlayer.VolumeDb = Mathf.LinearToDb(1);
		instance.advance = false;
		overridePlayer = true;
		instance.callOnEnd?.Invoke();
		instance.callOnEnd = null;
	}

	/// <summary>
	/// Sets the stream, pitch, bus and, when given, volume on the player, which defaults to the
	/// shared one. A name of "NONE" leaves the player as it was. With no match, the default bleep
	/// at pitch 1 is used and volume is left as it was.
	/// </summary>
	public static void AssignBleep(string name, ref float volume, AudioStreamPlayer bleepPlayer = null) {
		if (name == noneString) {
			return;
		}
		bleepPlayer ??= TextSystem.bleepPlayer;
		bool found = false;
		bleepPlayer.Bus = Audio.soundBus;
		if (name?.Length > 0) {
			foreach (string key in bleeps.Keys) {
				// Substring match, so a portrait name made of a key plus a suffix still finds that
				// key's bleep.
				if (name.Contains(key)) {
					found = true;
					object[] value = bleeps[key];
					bleepPlayer.Stream = (AudioStream)value[0];
					bleepPlayer.PitchScale = (float)value[1];
					if (value.Length > 2) {
						volume = (float)value[2];
					}
					if (value.Length > 3 && value[3] != null) {
						bleepPlayer.Bus = (String)value[3];
					}
					if (value.Length > 4) {
						if (value[4] is bool isContinuous && isContinuous) {
							TextSystem.instance.continuous = true;
						}
					}
					bleepPlayer.VolumeLinear = volume;
					break;
				}
			}
		}
		if (!found) {
			bleepPlayer.Stream = defaultBleep;
			bleepPlayer.PitchScale = 1;
		}
	}

	/// <summary>
	/// Shows prebuilt blocks directly, without GetText's trash and save bookkeeping.
	/// </summary>
	public static void SingleText(Texts.TextBlock[] texts) {
		current = new Collections.List<TextBlock>(texts);
		DoText();
	}
	/// <summary>
	/// Builds and shows one block from plain arguments. It is treated like any other block,
	/// including its next key and choices.
	/// </summary>
	public static void SingleText(string text, string portrait = null, string next = null, string[] prompts = null) {
		current = new Collections.List<TextBlock>(){
			new TextBlock(){
				text = text,
				portrait = portrait,
				next = next,
				prompts = prompts
			}
		};
		DoText();
	}
	/// <summary>
	/// Same as the array overload of SingleText.
	/// </summary>
	public static void TextBlock(Texts.TextBlock[] blocks) {
		current = [..blocks];
        DoText();
	}

	static readonly PackedScene miniTextObj = GD.Load<PackedScene>("res://Objects/UI/MiniText.tscn");

	/// <summary>
	/// Group 2 holds the digits that DoText substitutes.
	/// </summary>
	static readonly Collections.Dictionary<StringName, string> regex = new(){
		{ "money", @"@(m)(\d+)" },
		{ "var", @"@(v)(\d+)" },
	};

	const string partyString = "party";
	const string blankString = "BLANK";
	const string nullString = "null";
	const string talkString = "Talk";
	const string idleAnim = "Idle";
	const string noneString = "NONE";
	public const string saveString = "Save";
	public const string systemBleep = "System";
	public const string trashString = "Trash";
	const string upArrow = "[img=8]res://Sprites/Menus/Menu Sprites/ArrowUp.tres[/img]";
	const string downArrow = "[img=8]res://Sprites/Menus/Menu Sprites/Arrow.tres[/img]";
	const string shakeFind = "[shake]";
	const float topY = -115;
	const float bottomY = 40;
	const float promptDefaultY = 27;
	const float promptBigY = 10;
}
