/*
 * A Godot settings menu that lists setting names in this label and their current values in the
 * second label, moves a cursor sprite up and down, and changes the highlighted row with left,
 * right or confirm. All values live in one static SettingsFile shared across the game.
 * LoadSettings reads it from JSON and applies it, while SaveSettings writes it back and by default
 * reapplies volume, key bindings, window mode and frame rate. Key rebinding runs as a coroutine
 * that consumes keys captured by _Input, and while it runs _Process ignores menu input.
 */
using Godot;
using Godot.Collections;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class Settings : RichTextLabel
{
    /// <summary>
    /// LoadSettings replaces this object outright on a successful read, so references taken before
    /// a load keep the old instance.
    /// </summary>
    public static SettingsFile file = new SettingsFile();
    private Coroutine doingInputs;
    [Export] private Sprite2D soul;
    [Export] private RichTextLabel opt;
    /// <summary>
    /// Cursor row, kept between 0 and max by _Process; it equals the SettingIndex of the
    /// highlighted row.
    /// </summary>
    private int option;
    /// <summary>
    /// Skips input handling on the first eligible frame only, since nothing resets it afterwards.
    /// </summary>
    private bool wait;
    private const int max = (int)SettingIndex.Exit;
    private const string path = "user://Settings.dat";
    /// <summary>
    /// Key captured by _Input during rebinding; null means none is pending, and _Input fills it
    /// only while it is empty.
    /// </summary>
    private Key? lastKey;
    private int currentKey;

    /// <summary>
    /// Values follow the on-screen row order, because ToggleSettings compares them with the cursor
    /// row.
    /// </summary>
    public enum SettingIndex
    {
        MusicVol,
        SFXVol,
        AlwaysRun,
        AutoFire,
        Fullscreen,
        FPS,
        Inputs,
        Return,
        Exit,
    }

    public override void _EnterTree()
    {
        Text = Texts.common[59] + "\n" +
        Texts.common[60] + "\n" +
        Texts.common[61] + "\n" +
        Texts.common[62] + "\n" +
        Texts.common[63] + "\n" +
        Texts.common[158] + "\n" +
        Texts.common[64] + "\n" +
        Texts.common[65] + "\n";

        // The value column has six lines, for the first six rows only. fpsMode 2 uses its own
        // text, while 0 and 1 pick common[153] or common[154].
        opt.Text = file.musVol.ToString() + "%\n" +
            file.sfxVol.ToString() + "%\n" +
            (file.run ? Texts.common[57] : Texts.common[58]) + "\n" +
            (file.autoFire ? Texts.common[57] : Texts.common[58]) + "\n" +
            (file.fullscreen == 0 ? Texts.common[58] : file.fullscreen == 1 ? Texts.common[160] : Texts.common[161]) + "\n" +
            (file.fpsMode == 2 ? Texts.common[184] : Texts.common[153 + file.fpsMode]) + "\n";

        // The last row's label depends on MainMenu.instance, matching the Exit branch of
        // ToggleSettings, which reloads the scene or quits.
        if (MainMenu.instance == null)
        {
            Text += Texts.common[66];
        }
        else
        {
            Text += Texts.common[67];
        }
        DWMenu.SetSoul(soul);
    }

    public override void _Process(double delta)
    {
        // Clears a finished rebind coroutine so menu input resumes on the next check.
        if (doingInputs?.done == true)
        {
            doingInputs = null;
        }
        if (doingInputs != null) return;
        if (TextSystem.instance.Visible) return;

        if (!wait)
        {
            wait = true;
            return;
        }
        // Row spacing is 15 pixels, so option 3 puts the cursor at y = 53.
        soul.Position = new Vector2(-8, 8 + option * 15);
        // Each branch returns, so at most one input is handled per frame. The scroll sound plays
        // even when the cursor is already at a limit.
        if (Input.IsActionJustPressed(Main.keys[0]))
        {
            if (option > 0)
            {
                option -= 1;
            }
            Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
            return;
        }
        if (Input.IsActionJustPressed(Main.keys[1]))
        {
            if (option < max)
            {
                option += 1;
            }
            Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
            return;
        }
        if (Input.IsActionJustPressed(Main.keys[2]))
        {
            ToggleSettings(-1);
            Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
            return;
        }
        if (Input.IsActionJustPressed(Main.keys[3]))
        {
            ToggleSettings(1);
            Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
            return;
        }
        // Confirm steps a value forward like the right key, and it also triggers the action rows.
        if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
        {
            ToggleSettings(1);
            Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
            return;
        }
        // Saves and closes the menu, the same as choosing the Return row.
        if (Input.IsActionJustPressed(Main.keys[5]))
        {
            Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
            SaveSettings();
            QueueFree();
            return;
        }
    }

    /// <summary>
    /// Direction is -1 or +1 and is ignored by the action rows. Every branch ends with _EnterTree,
    /// which rebuilds both labels.
    /// </summary>
    private void ToggleSettings(int direction)
    {
        switch (option)
        {
            case (int)SettingIndex.SFXVol:
                // Steps of 10 clamped to 0..100, so 95 + 10 gives 100 and 5 - 10 gives 0.
                file.sfxVol = Mathf.Clamp(file.sfxVol + direction * 10, 0, 100);
                UpdateVolume();
                break;
            case (int)SettingIndex.MusicVol:
                file.musVol = Mathf.Clamp(file.musVol + direction * 10, 0, 100);
                UpdateVolume();
                break;
            case (int)SettingIndex.AutoFire:
                file.autoFire = !file.autoFire;
                break;
            case (int)SettingIndex.Exit:
                SaveSettings();
                if (MainMenu.instance == null)
                {
                    CameraController.instance.GlobalPosition = Vector2.Zero;
                    GetTree().ReloadCurrentScene();
                }
                else
                {
                    GetTree().Quit();
                }
                break;
            case (int)SettingIndex.Inputs:
                doingInputs = Coroutine.Start(InputRebind());
                break;
            case (int)SettingIndex.Return:
                SaveSettings();
                QueueFree();
                break;
            case (int)SettingIndex.AlwaysRun:
                file.run = !file.run;
                break;
            case (int)SettingIndex.Fullscreen:
                // Passes the stepped value through Main.Repeat with 3, the count of modes 0 to 2
                // that UpdateWindow handles.
                file.fullscreen = (int)Main.Repeat(file.fullscreen + direction, 3);
                break;
            case (int)SettingIndex.FPS:
                file.fpsMode = (int)Main.Repeat(file.fpsMode + direction, 3);
                break;
        }
        _EnterTree();
    }
    /// <summary>
    /// Any exception, including one raised while applying, is caught and only printed. With apply
    /// false the file is written but nothing is applied.
    /// </summary>
    public static void SaveSettings(bool apply = true)
    {
        try
        {
            var f = FileAccess.Open(path, FileAccess.ModeFlags.Write);
            f.StoreString(JsonConvert.SerializeObject(file));
            f.Close();
            if (apply)
            {
                ApplySettings();
            }
        }
        catch
        {
            GD.Print("Warning: Failed to save settings.");
        }
    }
    public override void _Input(InputEvent @event)
    {
        if (doingInputs != null && !lastKey.HasValue)
        {
            if (@event is InputEventKey eventKey)
            {
                // A key outside SettingsFile.allowed leaves lastKey empty and plays the buzzer.
                if (SettingsFile.allowed.Contains(eventKey.Keycode))
                {
                    lastKey = eventKey.Keycode;
                }
                else
                {
                    Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
                }
            }
        }
    }
    private IEnumerator InputRebind()
    {
        // Text indices for seven action names, covering key slots 0 to 6. UpdateKeys writes eight
        // slots, so slot 7 keeps its stored key.
        int[] actionNames = { 68, 69, 70, 71, 72, 73, 74 };
        soul.Visible = false;
        Text = "";
        opt.Text = "";
        // Waits until every key is released, then clears lastKey, so a press captured during the
        // wait is discarded.
        while (Input.IsAnythingPressed())
        {
            yield return null;
        }
        yield return null;
        lastKey = null;
        for (int currentKey = 0; currentKey < actionNames.Length; currentKey++)
        {
            // Requires the action's first event to be an InputEventKey. The prompt shows that
            // event's key, which is still the old binding because the InputMap is updated only
            // after the loop.
            var action = InputMap.ActionGetEvents(Main.keys[currentKey]);
            Text = Texts.common[75].Replace("@", "\n" + Texts.common[actionNames[currentKey]]) + "\n" +
            Texts.common[94].Replace("#", ((InputEventKey)action[0]).Keycode.ToString()) + "\n" +
            Texts.common[76] + "\n\n" +
            Texts.common[95].Replace("@", "\n");
            while (true)
            {
                // The Main.keys[8] action skips the current slot and keeps its old key.
                if (Input.IsActionJustPressed(Main.keys[8]))
                {
                    while (Input.IsAnythingPressed())
                    {
                        yield return null;
                    }
                    break;
                }
                if (lastKey.HasValue)
                {
                    // The key is stored in the file only. Waiting for release before clearing
                    // lastKey stops the held key from being captured again for the next slot.
                    file.keys[currentKey] = lastKey.Value;
                    while (Input.IsAnythingPressed())
                    {
                        yield return null;
                    }
                    lastKey = null;
                    break;
                }
                yield return null;
            }
        }
        UpdateKeys();
        // ZIndex is raised to 500 while the reminder text shows, then restored.
        var oldZIndex = ZIndex;
        ZIndex = 500;
        TextSystem.GetText("KeybindReminder");
        while (TextSystem.instance.Visible)
        {
            yield return null;
        }
        yield return null;
        ZIndex = oldZIndex;
        soul.Visible = true;
        _EnterTree();
    }

    /// <summary>
    /// Writes file.keys[0..7] into the first event of each action. A short array or a non-key first
    /// event throws, which ApplySettings catches.
    /// </summary>
    public static void UpdateKeys()
    {
        for (int i = 0; i < 8; i++)
        {
            var action = InputMap.ActionGetEvents(Main.keys[i]);
            ((InputEventKey)action[0]).Keycode = file.keys[i];
        }
    }

    /// <summary>
    /// A missing or unreadable file keeps the current values, and ApplySettings runs either way.
    /// </summary>
    public static void LoadSettings()
    {
        if (FileAccess.FileExists(path))
        {
            try
            {
                var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
                file = JsonConvert.DeserializeObject<SettingsFile>(f.GetAsText());
                f.Close();
            }
            catch
            {
                GD.Print("Settings file invalid, skipping...");
            }
        }
        ApplySettings();
    }

    /// <summary>
    /// All four steps share one try block, so a throw in one step skips the steps after it.
    /// </summary>
    private static void ApplySettings()
    {
        try
        {
            UpdateVolume();
            UpdateKeys();
            UpdateWindow();
            Main.UpdateFPS();
        }
        catch
        {
            GD.Print("Settings file invalid, skipping...");
        }
    }

    public static void UpdateWindow()
    {
        // When embedded in the editor only the stretch mode changes: modes 0 and 1 use Integer and
        // mode 2 uses Fractional.
        if (Engine.IsEmbeddedInEditor())
        {
            if (file.fullscreen == 0 || file.fullscreen == 1)
            {
                Main.tree.Root.ContentScaleStretch = Window.ContentScaleStretchEnum.Integer;
            }
            else if (file.fullscreen == 2)
            {
                Main.tree.Root.ContentScaleStretch = Window.ContentScaleStretchEnum.Fractional;
            }
            return;
        }
        if (file.fullscreen == 1)
        {
            Main.tree.Root.ContentScaleStretch = Window.ContentScaleStretchEnum.Fractional;
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        }
        else if (file.fullscreen == 2)
        {
            Main.tree.Root.ContentScaleStretch = Window.ContentScaleStretchEnum.Integer;
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        }
        else
        {
            Main.tree.Root.ContentScaleStretch = Window.ContentScaleStretchEnum.Integer;
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            // Sets the width to 641, centers the window by its decorated size within the screen's
            // usable area, and then sets it to 640. With a 1920x1040 area at the origin and a
            // 641x511 decorated size, integer halving gives the position (640, 265).
            DisplayServer.WindowSetSize(new Vector2I(641, 480));
            var window = Main.instance.GetWindow();
            var usableRect = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
            var windowSize = window.GetSizeWithDecorations();
            window.Position = usableRect.Position + (usableRect.Size / 2 - windowSize / 2);
            DisplayServer.WindowSetSize(new Vector2I(640, 480));
        }
    }

    private static void UpdateVolume()
    {
        // Turns a 0..100 percentage into decibels: 100 gives 0 dB, 50 gives about -6 dB, and 0
        // gives negative infinity, which silences the bus.
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Music"), Mathf.LinearToDb(file.musVol / 100f));
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Sound"), Mathf.LinearToDb(file.sfxVol / 100f));
    }
}
