/*
 * Runs the title screen. On entering the tree it reads each save slot's JSON from user storage
 * into a static array, offers a language list on the first normal visit if translations exist, and
 * plays an intro noise before the file menu opens. _Process then drives a stage machine kept in
 * current, where the cursor row in option and the page of three files pick a slot. That slot can
 * be loaded, copied onto another slot, erased, or started as a new game from an unlocked chapter.
 * Copy and erase write to disk and then call _EnterTree again to reread every slot, with current
 * already set to 2 so the menu stays open. LoadFile fades to black, fills SaveFile.current, frees
 * the menu and spawns the party in the saved room.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class MainMenu : Control
{
    /// <summary>
    /// Panels for the save slots, indexed by the same slot number as saves; each panel's first
    /// child label shows the slot's summary.
    /// </summary>
    [Export] NinePatchRect[] files;
    /// <summary>
    /// The three option labels: on the title only opt[0] has text, and in the file options SetOpt
    /// fills them with the three actions.
    /// </summary>
    [Export] RichTextLabel[] opt;
    [Export] NinePatchRect settingsBox;
    [Export] RichTextLabel top;
    [Export] Sprite2D soul;
    [Export] Sprite2D logo;
    [Export] Control fileMenu;
    [Export] Control fileHolder;
    [Export] ChapterList chapterList;

    string[][] langs;
    /// <summary>
    /// option is the cursor row: 0 to 2 are files on the current page, 3 is settings in stage 2,
    /// and 3 to 5 are the file's actions in stage 3. copySlot is the slot armed for overwrite, or
    /// -1 for none. file is the slot being acted on, and page runs from 0 to 2.
    /// </summary>
    public int option = 0, maxOption = 6, current = 0, subOption = 0, copySlot = -1, file = 0, page = 0;
    /// <summary>
    /// Static, so the loaded saves outlive a reload of the title scene; FileDelete sets this to
    /// null so _EnterTree builds a new array.
    /// </summary>
    static SaveFile[] saves = new SaveFile[maxFiles];
    private float sec;
    /// <summary>
    /// Static state that outlives the scene: lastLang is written back into the settings on each
    /// visit, firstLoad limits the language list to the first normal visit, and forceReload names a
    /// slot to load at once on the next visit before returning to -1.
    /// </summary>
    public static string lastLang = null;
    public static bool firstLoad, loaded, altStart;
    public static int forceReload = -1;
    public const int maxFiles = 9;
    public override void _EnterTree()
    {
        // loaded turns true only at the end of LoadFile, and the alternate start must be entered
        // again each time the title is entered.
        loaded = false;
        instance = this;
        Visible = true;
        altStart = false;
        // The array is null after FileDelete; the new one is sized by the panels rather than by
        // maxFiles.
        if (saves == null)
        {
            saves = new SaveFile[files.Length];
        }
        if (lastLang != null)
        {
            Settings.file.lang = lastLang;
        }
        fileText = new RichTextLabel[files.Length];
        SetMes();
        for (int i = 0; i < saves.Length; i++)
        {
            if (FileAccess.FileExists("user://Save" + i + ".dat"))
            {
                using var saveFile = FileAccess.Open("user://Save" + i + ".dat", FileAccess.ModeFlags.Read);
                var fileDeserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<SaveFile>(saveFile.GetAsText());
                // Saves below version 2 are treated as empty slots. Only loaded saves have their
                // panel set to white here.
                if (fileDeserialized.version >= 2)
                {
                    saves[i] = fileDeserialized;
                    files[i].Modulate = Main.colorWhite;
                }
                else
                {
                    saves[i] = null;
                }
                saveFile.Close();
            }
            else
            {
                saves[i] = null;
            }
            fileText[i] = files[i].GetChild<RichTextLabel>(0);
            SetFileText(in i);
        }

        // A requested reload skips the title: Modulate hides the menu, and current -1 keeps
        // _Process idle while LoadFile runs with instant set.
        if (forceReload > -1)
        {
            Modulate = Main.colorClear;
            current = -1;
            Main.inEvent = Coroutine.Start(LoadFile(forceReload, true));
            forceReload = -1;
        }
        else
        {
            if (current != -1 && !firstLoad && DirAccess.DirExistsAbsolute("user://Text/"))
            {
                var dirs = DirAccess.GetDirectoriesAt("user://Text/");
                if (dirs.Length != 0)
                {
                    List<string> langNames = [];
                    langs = new string[dirs.Length + 1][];
                    langs[0] = FileAccess.Open("res://Data/Text_EnUS/LangInfo.txt", FileAccess.ModeFlags.Read).GetAsText().Split('\n');
                    langs[0][2] = "EnUS";
                    langNames.Add(langs[0][1]);
                    for (int i = 1; i < langs.Length; i++)
                    {
                        langs[i] = FileAccess.Open("user://Text/" + dirs[i - 1] + "/LangInfo.txt", FileAccess.ModeFlags.Read).GetAsText().Split('\n');
                        langs[i][2] = dirs[i - 1].Split('_', 2)[1];
                        langNames.Add(langs[i][1]);
                    }
                    // Stage -2 keeps _Process idle until the list frees itself.
                    current = -2;
                    AddChild(langList = GD.Load<PackedScene>("res://Objects/UI/GenericList.tscn").Instantiate<GenericList>());
                    langList.options = [.. langNames];
                    langList.Scrolled += UpdateLangHeader;
                    langList.Selected += LangSelected;
                    langList.Position = new Vector2(-74, -70);
                    UpdateLangHeader();
                    logo.ProcessMode = ProcessModeEnum.Always;
                }
            }

            // The noise plays only on a fresh title at stage 0. After the language list no player
            // exists, so stage 0 opens the file menu on the next frame; a re-entry from copy or
            // erase arrives at stage 2 and plays nothing.
            if (current != -2 && current <= 0)
            {
                introsound = Audio.PlaySound(intronoise);
            }

            // The highest chapter reached by any save can only raise Settings.file.unlocked here,
            // and the raised value is saved.
            int unlocked = GetUnlockedChapters();
            if (Settings.file.unlocked < unlocked)
            {
                Settings.file.unlocked = unlocked;
                Settings.SaveSettings(false);
            }
            firstLoad = true;
            // The menu starts visible only when entered past stage 0, which happens after a copy
            // or an erase.
            fileMenu.Visible = current > 0;
        }
    }
    /// <summary>
    /// A saved file gets a broken-soul icon for hard mode, common[28], love and lv, then the room
    /// name and time[2]:time[1] padded, so time[2] 5 and time[1] 7 show as 005:07. An empty slot
    /// shows common[89] one line lower.
    /// </summary>
    private void SetFileText(in int i)
    {
        if (saves[i] != null)
        {
            fileText[i].Text = $"[center]{(saves[i].flags.Contains(SaveFile.Flags.HardMode) ? "[img]res://Sprites/Menus/Menu Sprites/SoulBreak.tres[/img] " : "")}{Texts.common[28].ToUpper()}\t\t\t\t{Texts.common[91]} {saves[i].love}\t\t\t\t{Texts.common[92]} {saves[i].lv}\n{SaveFile.GetRoomName(saves[i].room)}\n{saves[i].time[2].ToString().PadLeft(3, '0')}:{saves[i].time[1].ToString().PadLeft(2, '0')}";
        }
        else
        {
            fileText[i].Text = $"\n[center]{Texts.common[89]}";
        }
    }
    RichTextLabel[] fileText;

    /// <summary>
    /// Both codes are sequences of indices into Main.keys, matched by CheckCode against the last
    /// eleven presses.
    /// </summary>
    readonly int[] konamiCode = [0, 0, 1, 1, 2, 3, 2, 3, 5, 4, 6], altCode = [2, 3, 2, 3, 0, 1, 0, 1, 5, 5, 6];
    static readonly StringName intronoise = "AUDIO_INTRONOISE.ogg";
    List<int> inputs = [];
    /// <summary>
    /// Theme names that a LangInfo font line may name. The last three load one path, and Godot's
    /// resource cache returns the same Theme for it, so a font set for any of them applies to all
    /// three.
    /// </summary>
    readonly Dictionary<string, Theme> themes = new()
    {
        {"DTMono", GD.Load<Theme>("res://Fonts/DTMonoTheme.tres")},
        {"DTSans", GD.Load<Theme>("res://Fonts/DTSansTheme.tres")},
        {"SmallText", GD.Load<Theme>("res://Fonts/DotumcheTheme.tres")},
        {"PartyHUD", GD.Load<Theme>("res://Fonts/HUDName.tres")},
        {"PauseHUD", GD.Load<Theme>("res://Fonts/PauseMenu.tres")},
        {"OWText1", GD.Load<Theme>("res://Fonts/PauseMenu.tres")},
        {"OWText2", GD.Load<Theme>("res://Fonts/PauseMenu.tres")},
    };
    public static MainMenu instance;
    private Settings settings;
    private Coroutine delay;
    GenericList langList;
    AudioStreamPlayer introsound;
    readonly static AudioStream music = GD.Load<AudioStream>("res://Audio/Music/AUDIO_STORY.ogg");
    /// <summary>
    /// Cursor positions by option: 0 to 2 are the file rows and 3 to 5 the row of file actions.
    /// Position 3 also serves as the settings entry in stage 2.
    /// </summary>
    static readonly Vector2[] optPos = [new(-124, -65), new(-124, -4), new(-124, 57), new(-102, 98), new(-30, 98), new(42, 98)];
    /// <summary>
    /// fileHolder offsets for pages 0 to 2, with three slots per page, which matches the nine slots
    /// of maxFiles.
    /// </summary>
    static readonly Vector2[] filePos = [new(0, 0), new(-255, 0), new(-513, 0)];
    string[] mes;
    /// <summary>
    /// Rebuilt after a language change, since the strings are copied out of Texts.common. By index:
    /// 0 is the title header, 1 the title's only option, 3 the settings header, 5 the copy prompt,
    /// 6 the red warning for erase and overwrite, and 8 the message after a copy or erase.
    /// </summary>
    private void SetMes()
    {
        mes = [
            "[center]" + Texts.common[77],
        "\t\t" + Texts.common[78],
            "",
        "[center]" + Texts.common[78],
        "\t\t" + Texts.common[79] + "\t\t\t\t[color=#202020]" + Texts.common[80] + "\t\t\t\t" + Texts.common[81],
        "[center]" + Texts.common[82],
        "[center][color=red]" + Texts.common[83],
            "",
            "[center]" + Texts.common[86]
        ];
    }

    private void UpdateLangHeader()
    {
        langList.label.Text = "[center]" + langs[langList.current][0];
    }

    /// <summary>
    /// Runs when the list confirms a row: applies the language's font lines, loads its text,
    /// refreshes the labels and file summaries, then frees the list so _Process moves on to stage
    /// 0.
    /// </summary>
    void LangSelected()
    {
        if (lastLang != "EnUS")
        {
            string dataPath = "user://Text/Text_" + langs[langList.current][2] + "/";
            if (FileAccess.FileExists(dataPath + "LangInfo.txt"))
            {
                var lines = FileAccess.Open(dataPath + "LangInfo.txt", FileAccess.ModeFlags.Read).GetAsText().Split('\n');
                foreach (var line in lines)
                {
                    // A line such as font:DTMono:Name.ttf:16 puts Fonts/Name.ttf from the language
                    // folder on the DTMono theme at size 16. The size field is optional, and
                    // unknown theme names are skipped.
                    var fields = line.Split(':');
                    if (fields[0] == "font" && themes.TryGetValue(fields[1], out Theme theme))
                    {
                        FontFile font = new();
                        font.LoadDynamicFont(dataPath + "Fonts/" + fields[2]);
                        font.Oversampling = 10f;
                        font.Hinting = TextServer.Hinting.None;
                        if (fields.Length > 3)
                        {
                            theme.DefaultFontSize = Convert.ToInt32(fields[3]);
                        }
                        theme.DefaultFont = font;
                    }
                }
            }
        }
        // The text must be loaded before SetMes copies from it and before _Ready and SetFileText
        // use the new strings.
        Settings.file.lang = langs[langList.current][2];
        Texts.LoadText();
        SetMes();
        _Ready();
        // Stored so the next visit to the title writes it back into Settings.file.lang.
        lastLang = Settings.file.lang;
        for (int i = 0; i < saves.Length; i++)
        {
            SetFileText(in i);
        }
        langList.QueueFree();
    }

    /// <summary>
    /// Puts the title labels back; Cancel, LangSelected and FileDelete call it to clear the file
    /// options text.
    /// </summary>
    public override void _Ready()
    {
        opt[0].Text = mes[1];
        opt[1].Text = "";
        opt[2].Text = "";
        top.Text = mes[0];
    }
    /// <summary>
    /// current is the stage: -2 the language list, -1 a file loading, 0 the logo, 1 the settings,
    /// 2 picking a file (rows 0 to 2) or the settings (3), 3 what to do with the file (3 to 5),
    /// 4 where to copy it, 5 confirming the erase and 6 the chapter list.
    /// </summary>
    public override void _Process(double delta)
    {
        // The language list frees itself once a language is chosen.
        if (current == -2 && !IsInstanceValid(langList))
        {
            current = 0;
        }
        // A pending erase holds the menu still.
        if (current < 0 || delay != null)
        {
            return;
        }
        // Codes are listened for in stages 0 to 6, but not while idle or during an erase delay.
        CheckCode();
        soul.Visible = current >= 2 && current <= 5;
        switch (current)
        {
            case 0:
                // The files show once the intro noise has ended, or at once on confirm.
                if (IsInstanceValid(introsound) && !Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                {
                    return;
                }
                Audio.ChangeMusic(music);
                fileMenu.Visible = true;
                Cancel();
                break;
            case 1:
                // The settings free themselves when closed.
                if (IsInstanceValid(settings))
                {
                    return;
                }
                settingsBox.Visible = false;
                Cancel();
                break;
            case 6:
                ChapterInput();
                return;
            default:
                FileInput();
                break;
        }
        // Reached by stages 2 to 5, and by stages 0 and 1 on the frame they hand over to stage 2;
        // stage 6 returned above.
        soul.Position = optPos[option];
    }
    /// <summary>
    /// Handles stages 2 to 5 in order: back, cursor moves, then confirm. A move does not return, so
    /// a confirm pressed in the same frame still acts on the new row.
    /// </summary>
    private void FileInput()
    {
        // keys[5] steps back one stage: from the actions to the file list, and from copy or erase
        // to the actions. In stage 2 it only plays the sound.
        if (Input.IsActionJustPressed(Main.keys[5]))
        {
            Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
            if (current == 3)
            {
                Cancel();
            }
            else if (current > 3)
            {
                OpenFile();
            }
            return;
        }
        if (current == 3)
        {
            // The file's options sit in one row.
            if (Input.IsActionJustPressed(Main.keys[2]) && option > 3)
            {
                MoveCursor(-1);
            }
            else if (Input.IsActionJustPressed(Main.keys[3]) && option < 5)
            {
                MoveCursor(1);
            }
        }
        else if (current != 5)
        {
            // Stage 2 allows rows 0 to 3, with 3 the settings entry; stage 4 allows only the file
            // rows 0 to 2.
            if (Input.IsActionJustPressed(Main.keys[0]) && option > 0)
            {
                MoveCursor(-1);
            }
            else if (Input.IsActionJustPressed(Main.keys[1]) && option < (current == 2 ? 3 : 2))
            {
                MoveCursor(1);
            }
            // Left and right on a file turn the page of three files.
            else if (option < 3 && ((Input.IsActionJustPressed(Main.keys[2]) && page > 0) || (Input.IsActionJustPressed(Main.keys[3]) && page < filePos.Length - 1)))
            {
                // The row stays put, so the slot under the cursor moves by three: row 1 is slot 1
                // on page 0 and slot 4 on page 1.
                page += Input.IsActionJustPressed(Main.keys[2]) ? -1 : 1;
                fileHolder.Position = filePos[page];
                MoveCursor(0);
            }
        }
        if (!Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
        {
            return;
        }
        switch (current)
        {
            case 2:
                Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
                if (option == 3)
                {
                    current = 1;
                    top.Text = mes[3];
                    settingsBox.Visible = true;
                    settingsBox.AddChild(settings = GD.Load<PackedScene>("res://Objects/UI/Settings.tscn").Instantiate<Settings>());
                }
                else
                {
                    // file is fixed here, and the page can't change until the actions are left, so
                    // FileToOpt later finds the same row.
                    file = SelectedFile();
                    OpenFile();
                }
                break;
            case 3:
                // Copy and erase need a saved file.
                if (option > 3 && saves[file] == null)
                {
                    Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
                    return;
                }
                Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
                if (option == 4)
                {
                    current = 4;
                    // The copy cursor starts on the source's own row; for example, slot 4 on page
                    // 1 gives row 1.
                    option = Mathf.Clamp(FileToOpt(), 0, 2);
                    top.Text = mes[5];
                }
                else if (option == 5)
                {
                    current = 5;
                    top.Text = mes[6];
                }
                // A new game can start from any chapter the saves have unlocked.
                else if (saves[file] == null && Settings.file.unlocked > 1)
                {
                    current = 6;
                    chapterList.Visible = true;
                }
                else
                {
                    // Loads a saved file, or starts a new game when no chapter past the first is
                    // unlocked.
                    Main.inEvent = Coroutine.Start(LoadFile(file, false));
                }
                break;
            case 4:
                // A file can't be copied onto itself, and copying over a saved file asks twice.
                if (SelectedFile() == file)
                {
                    Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
                }
                else if (saves[SelectedFile()] != null && copySlot != SelectedFile())
                {
                    copySlot = SelectedFile();
                    top.Text = mes[6];
                    Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
                }
                else
                {
                    FileCopy();
                }
                break;
            case 5:
                // The erase waits a moment, so the confirming press can't act on the rebuilt menu.
                Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
                delay = Coroutine.Start(Coroutine.Wait(30));
                // While delay is set, _Process returns early; FileDelete clears it.
                delay.onEnd = FileDelete;
                break;
        }
    }
    /// <summary>
    /// Callers check the bounds first. An amt of 0 is used after a page turn just to clear the
    /// armed overwrite, restore the copy prompt and play the scroll sound.
    /// </summary>
    private void MoveCursor(int amt)
    {
        option += amt;
        copySlot = -1;
        if (current == 4)
        {
            top.Text = mes[5];
        }
        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
    }
    /// <summary>
    /// Shows what can be done with the chosen file and dims the others.
    /// </summary>
    private void OpenFile()
    {
        current = 3;
        option = 3;
        copySlot = -1;
        top.Text = mes[0];
        SetOpt();
        for (int i = 0; i < files.Length; i++)
        {
            files[i].Modulate = i == file ? Main.colorWhite : Main.colorDark;
        }
    }
    /// <summary>
    /// ChapterList moves its own cursor; its last row returns to the file.
    /// </summary>
    private void ChapterInput()
    {
        if (Input.IsActionJustPressed(Main.keys[5]) || (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]) && chapterList.selected == chapterList.max - 1))
        {
            Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
            chapterList.Visible = false;
            OpenFile();
        }
        else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
        {
            // Rows below Settings.file.unlocked are open, so with unlocked 2 only rows 0 and 1 can
            // be chosen.
            if (chapterList.selected >= Settings.file.unlocked)
            {
                Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
                return;
            }
            Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
            // LoadFile reads chapterList.selected, which depends on current still being 6 when it
            // starts.
            Main.inEvent = Coroutine.Start(LoadFile(file, false));
        }
    }
    /// <summary>
    /// Leaves the title for the game in the given slot: a saved file goes back to its room, an
    /// empty one starts a new game, from the first day's opening or from the chapter picked.
    /// instant skips the fade, for a file loaded straight after the scene reloads.
    /// </summary>
    private IEnumerator LoadFile(int slot, bool instant)
    {
        // Read before current becomes -1, which also stops _Process while the load runs.
        int chapter = current == 6 ? chapterList.selected : 0;
        bool newGame = saves[slot] == null;
        current = -1;
        if (instant)
        {
            CameraController.Transition(Main.colorBlack);
        }
        else
        {
            Audio.ChangeMusic((AudioStream)null, 1);
            yield return CameraController.WaitTransition(Main.colorBlack, 30);
        }
        if (newGame)
        {
            // A new game's flags come from the chosen chapter; the chapter is 0 for a forced
            // reload or for an empty slot loaded directly.
            ChapterList.SetFlags(chapter);
        }
        else
        {
            // The loaded save becomes SaveFile.current, and FixFlags fills in flags that follow
            // from the ones it already holds.
            SaveFile.current = saves[slot];
            SaveFile.current.LoadStats();
            FixFlags();
        }
        // The slot and version go with the file, so Save writes back to this slot and the title
        // lists the save.
        SaveFile.current.slot = slot;
        SaveFile.current.version = SaveFile.currentVer;
        Party.UpdateStats();
        // From here on the menu is cleared and queued for freeing, and only static state is used.
        instance = null;
        QueueFree();
        if (newGame && chapter == 0)
        {
            yield return IntroClassRoom.FirstEvent();
        }
        else
        {
            // The room is loaded, then the player is spawned from the first active party member at
            // the saved position, and the followers are set up across two yields before the fade
            // back in.
            Room.LoadRoom(SaveFile.current.room);
            yield return null;
            Party.SpawnNewPlayer(Party.party[SaveFile.current.activeParty[0]].id, SaveFile.current.position);
            CameraController.instance.follow = Player.entity;
            Party.SpawnFollowers();
            Room.SpawnFollowers();
            Player.instance.CallDeferred(Player.MethodName.FollowerSetUp);
            yield return null;
            if (SaveFile.HasFlag(SaveFile.Flags.IsInDW))
            {
                Party.AnimMod(Entity.AnimMods.DW);
            }
            // The room skips its music while this load runs as an event.
            Room.current.DoMusic();
            yield return CameraController.WaitTransition(Main.colorClearB, 30);
        }
        // Set last, so loaded means the whole load, including the fade, has run.
        loaded = true;
    }
    private void SetOpt()
    {
        // Greys copy and erase with #202020 when the slot is empty, matching the buzzer that
        // FileInput gives them.
        opt[0].Text = "\t\t" + Texts.common[79];
        opt[1].Text = (saves[file] == null ? "[color=#202020]" : "") + "\t\t" + Texts.common[80];
        opt[2].Text = (saves[file] == null ? "[color=#202020]" : "") + "\t\t" + Texts.common[81];
    }
    /// <summary>
    /// Each of Main.keys 0 to 6 pressed this frame is appended, and the list is cut to the last
    /// eleven entries. The first code sets Settings.file.unlocked to 2 without saving the settings
    /// here. The second sets altStart, which lasts until the title is entered again. A match clears
    /// the list so the same presses can't match twice.
    /// </summary>
    private void CheckCode()
    {
        for (int i = 0; i < 7; i++)
        {
            if (Input.IsActionJustPressed(Main.keys[i]))
            {
                inputs.Add(i);
            }
            if (inputs.Count > konamiCode.Length)
            {
                inputs.RemoveAt(0);
            }
            if (inputs.Count == konamiCode.Length && inputs.SequenceEqual(konamiCode))
            {
                Audio.PlaySound("snd_save.wav");
                GD.Print("chapters unlocked");
                inputs.Clear();
                Settings.file.unlocked = 2;
            }
            else if (inputs.Count == altCode.Length && inputs.SequenceEqual(altCode))
            {
                Audio.PlaySound("snd_ominous.wav");
                GD.Print("alt route start");
                altStart = true;
                inputs.Clear();
            }
        }
    }
    /// <summary>
    /// Returns to stage 2 with the cursor on the current file's row, clamped to 0 to 3. Slot 7 seen
    /// from page 0 gives 7, clamped to 3, the settings row; slot 1 seen from page 2 gives -5,
    /// clamped to 0. All panels are undimmed.
    /// </summary>
    private void Cancel()
    {
        subOption = 0;
        current = 2;
        option = Mathf.Clamp(FileToOpt(), 0, 3);
        _Ready();
        for (int i = 0; i < files.Length; i++)
        {
            files[i].Modulate = Main.colorWhite;
        }
    }

    /// <summary>
    /// The slot is row + page * 3, so row 1 on page 2 is slot 7; FileToOpt is the inverse for file.
    /// </summary>
    private int SelectedFile() { return option + page * 3; }
    private int FileToOpt() { return file - page * 3; }

    /// <summary>
    /// Overwrites the target slot's file with the source save as JSON, returns to stage 2 and
    /// rereads every slot through _EnterTree. Since current is 2 by then, no intro plays and the
    /// file menu stays shown. The copied message is set last so the _Ready call in Cancel can't
    /// replace it.
    /// </summary>
    private void FileCopy()
    {
        using var saveFile = FileAccess.Open("user://Save" + SelectedFile() + ".dat", FileAccess.ModeFlags.Write);
        saveFile.StoreString(Newtonsoft.Json.JsonConvert.SerializeObject(saves[file]));
        saveFile.Close();
        Audio.PlaySound("AUDIO_APPEARANCE.wav");
        Cancel();
        _EnterTree();
        top.Text = mes[8];
    }
    /// <summary>
    /// Runs when the erase delay ends. saves is nulled and current set to 2 before _EnterTree, so
    /// every slot is reread into a new array and the menu stays open. The message shows success, or
    /// common[88] in red, depending on the removal result, and clearing delay lets _Process take
    /// input again.
    /// </summary>
    private void FileDelete()
    {
        var error = DirAccess.RemoveAbsolute("user://Save" + file + ".dat");
        saves = null;
        current = 2;
        // Not clamped: the page is unchanged since the file was opened, so this is the file's own
        // row.
        option = FileToOpt();
        subOption = 0;
        _Ready();
        _EnterTree();
        if (error == Error.Ok)
        {
            Audio.PlaySound("AUDIO_APPEARANCE.wav");
        }
        else
        {
            Audio.PlaySound("snd_error.wav");
        }
        top.Text = error == Error.Ok ? mes[8] : ("[center][color=red]" + Texts.common[88]);
        delay = null;
    }

    /// <summary>
    /// Adds flags that follow from the loaded save's other flags, its room or an equipped item, and
    /// sets the value at index SaveFile.currentDay to 1 once Day1End is set.
    /// </summary>
    private static void FixFlags()
    {
        if (SaveFile.HasFlag(SaveFile.Flags.JuneRecessDay2))
        {
            SaveFile.AddFlag(SaveFile.Flags.SchoolRecessDay2);
        }
        if (SaveFile.HasFlag(SaveFile.Flags.MartletHouseCheckD1))
        {
            SaveFile.AddFlag(SaveFile.Flags.GizmoTalkD1);
        }
        if (SaveFile.HasFlag(SaveFile.Flags.Day1End))
        {
            SaveFile.current.values[SaveFile.currentDay] = 1;
        }
        if (SaveFile.current.room == Room.IDs.ChujinDWTown || SaveFile.HasFlag(SaveFile.Flags.Puzzle3_DW2))
        {
            SaveFile.AddFlag(SaveFile.Flags.DW2TownTVEvent);
        }
        if (Items.HasItem(Items.IDs.FoxNecklace, Items.Type.Equip))
        {
            SaveFile.AddFlag(SaveFile.Flags.FoxSpared);
        }
    }
    /// <summary>
    /// Returns one more than the highest DayNEnd flag on any loaded save, from 1 with none up to 5;
    /// a save with Day2End and another with Day3End give 4.
    /// </summary>
    static int GetUnlockedChapters()
    {
        int unlocked = 1;
        for (int i = 0; i < saves.Length; i++)
        {
            if (saves[i] != null)
            {
                if (saves[i].flags.Contains(SaveFile.Flags.Day1End) && unlocked < 2)
                {
                    unlocked = 2;
                }
                if (saves[i].flags.Contains(SaveFile.Flags.Day2End) && unlocked < 3)
                {
                    unlocked = 3;
                }
                if (saves[i].flags.Contains(SaveFile.Flags.Day3End) && unlocked < 4)
                {
                    unlocked = 4;
                }
                if (saves[i].flags.Contains(SaveFile.Flags.Day4End) && unlocked < 5)
                {
                    unlocked = 5;
                }
            }
        }
        return unlocked;
    }
}
