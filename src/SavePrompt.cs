/*
 * Shows a save dialog whose header joins text entries with the save's love value, the first party
 * member's LV and the room name, then lets the player pick from two or three options. SetUp fills
 * the labels after a deferred call. _Process then ignores its first frame and moves the cursor
 * until Confirm. Choosing the first option saves and shows the result, the second closes the
 * prompt, and the third opens a BattleMemory scene. After a save, only Confirm is read, and it
 * frees the node.
 */
using Godot;

public partial class SavePrompt : NinePatchRect
{
    [Export] private Sprite2D soul;
    [Export] private RichTextLabel text;
    [Export] private RichTextLabel time;
    [Export] private RichTextLabel[] options;

    public bool noMemory = false;

    private bool saved = false;
    private bool first = false;
    private int current = 0;

    public override void _Ready()
    {
        CallDeferred("SetUp");
    }
    private void SetUp()
    {
        current = 0;
        text.Text = Texts.common[28].ToUpper() + " - " + Texts.common[91] + " " + SaveFile.current.love + " - " + Texts.common[92] + " " + Party.party[0].LV + "\n[center]" + SaveFile.GetRoomName(Room.current.id);
        options[0].Text = Texts.common[98];
        options[1].Text = Texts.common[99];
        options[2].Text = Texts.common[137];

        // Hours are padded to three digits and minutes to two, so time values 5 and 7 show as
        // "005:07".
        time.Text = SaveFile.current.time[2].ToString().PadLeft(3, '0') + ":" + SaveFile.current.time[1].ToString().PadLeft(2, '0');
        // In this state the box uses a different texture, with all four nine-patch margins set to
        // 13.
        if (SaveFile.HasFlag(SaveFile.Flags.IsInDW))
        {
            Texture = GD.Load<Texture2D>("res://Sprites/Menus/dwbox.png");
            PatchMarginBottom = 13;
            PatchMarginTop = 13;
            PatchMarginLeft = 13;
            PatchMarginRight = 13;
        }

        var unlockedBosses = BattleMemory.UnlockedBosses();
        // The third option appears only if a boss is unlocked, noMemory is false and the IsInDW
        // flag is set. _Process reads this visibility to decide whether keys 0 and 1 apply.
        options[2].Visible = unlockedBosses.Length > 0 && !noMemory && SaveFile.HasFlag(SaveFile.Flags.IsInDW);
        
        // Places the soul on the first option without playing the scroll sound.
        UpdateCursor(true);
    }
    public override void _Process(double delta)
	{
        if (saved)
        {
            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                QueueFree();
            }
        }
        else
        {
            // The first processed frame reads no input.
            if (!first)
            {
                first = true;
                return;
            }
            if (options[2].Visible)
            {
                // Each branch returns, so only one cursor move is handled per frame.
                if (Input.IsActionJustPressed(Main.keys[0]))
                {
                    current = 0;
                    UpdateCursor();
                    return;
                }
                if (Input.IsActionJustPressed(Main.keys[1]))
                {
                    current = 2;
                    UpdateCursor();
                    return;
                }
            }
            // While the cursor is on option 0 or 1, keys 2 and 3 toggle between them: 1 becomes 0,
            // and 0 becomes 1.
            if (current < 2)
            {
                if (Input.IsActionJustPressed(Main.keys[2]) || Input.IsActionJustPressed(Main.keys[3]))
                {
                    current = current == 0 ? 1 : 0;
                    UpdateCursor();
                    return;
                }
            }
            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                switch (current)
                {
                    case 0:
                        // saved is set whatever Save returns, so in both outcomes the next Confirm
                        // frees the prompt.
                        soul.Visible = false;
                        time.Visible = false;
                        saved = true;
                        foreach (RichTextLabel option in options)
                        {
                            option.Visible = false;
                        }
                        if (SaveFile.Save())
                        {
                            Audio.PlaySound(Audio.commonSounds[Audio.saveSound]);
                            Modulate = Main.colorYellow;
                            text.Text = "[center]\n" + Texts.common[96];
                        }
                        else
                        {
                            Audio.PlaySound("snd_error.wav");
                            Modulate = Main.colorRed;
                            text.Text = "[center][color=red]\n" + Texts.common[97];
                        }
                        return;
                    case 1:
                        QueueFree();
                        return;
                    case 2:
                        QueueFree();
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                        // A new BattleMemory instance goes under the camera's ui node at a fixed
                        // offset.
                        var memory = ResourceLoader.Load<PackedScene>("res://Objects/UI/BattleMemory.tscn").Instantiate<Control>();
                        CameraController.instance.ui.AddChild(memory);
                        memory.Position = new Vector2(-142, -112);
                        return;
                }
            }
        }
    }
    private void UpdateCursor(bool noSound = false)
    {
        // The soul sits 10 px left of and 8 px below the chosen option label.
        soul.Position = options[current].Position + new Vector2(-10, 8);
        if (!noSound)
        {
            Audio.PlaySound(Audio.commonSounds[Audio.scrollSound], 1, 1, false);
        }
    }
}
