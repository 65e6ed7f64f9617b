/*
 * Runs the light-world pause menu as a small state machine. currentMenu picks which branch of
 * _Process reads input each frame, and UpdateMenus redraws the text, cursor and boxes for that
 * state. Open must run first: it resets to the main list, pauses the current room, blocks player
 * input and may add a junk item, while Exit undoes the pausing and the input block. The cursor
 * fields option, maxOption, subOption and selected are shared by every branch, and Return resets
 * them when backing out to the main list. The item and mail views reuse one GenericList, whose
 * processing is switched on only while it should take input.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

public partial class LWMenu : Control
{
	[Export]
    public RichTextLabel mainText;
    [Export]
    public RichTextLabel statText;
    [Export]
    public RichTextLabel mainOpt;

    [Export]
    public RichTextLabel mainText2;

	[Export]
    public RichTextLabel[] itemOpt;
    [Export]
    public Sprite2D soul;
	[Export]
    private AnimatedSprite2D portrait;
    [Export]
    public Control bigBox;
	[Export]
    private GenericList itemList;
	/// <summary>
	/// Soul x positions for the three item actions, indexed by option; option 1 puts the soul at
	/// (10, 70).
	/// </summary>
	private static readonly int[] optPos = [-40, 10, 68];

	/// <summary>
	/// Theme override key for line spacing, which UpdateMenus sets on mainText to a different value
	/// per view.
	/// </summary>
	private static readonly StringName line = (StringName)"theme_override_constants/line_separation";
	/// <summary>
	/// Set in _EnterTree to the menu that most recently entered the tree.
	/// </summary>
	public static LWMenu instance;
	/// <summary>
	/// Index into lwItems of the item acted on from the action row, written before the chosen
	/// action runs.
	/// </summary>
	public static int lastItem;
	/// <summary>
	/// Every room as [Room.IDs name, shown name], in Room.IDs order from DebugRoom.
	/// </summary>
	public static string[][] rooms => [.. System.Enum.GetValues<Room.IDs>().Where(r => r != Room.IDs.None).Select(r => new[] { r.ToString(), SaveFile.GetRoomName(r) })];
	/// <summary>
	/// Selects both the _Process branch and the UpdateMenus layout.
	/// </summary>
	public Menus currentMenu;
	private Settings settings;
	/// <summary>
	/// Cursor index in the current list, wrapping between 0 and maxOption - 1.
	/// </summary>
	private int option;
	/// <summary>
	/// Wrap size: 5 in the main list and 3 in the item action row.
	/// </summary>
	private int maxOption;
	/// <summary>
	/// Only used in the item view: 0 while the list is browsed, 1 while an action is being chosen.
	/// </summary>
	private int subOption;
	/// <summary>
	/// lwItems index of the item picked with confirm, kept so that cancel can put the list cursor
	/// back on it.
	/// </summary>
	private int selected;

	public enum Menus
	{
		Main,
		Item,
		Mail,
		Settings,
		Stats
	}

	public override void _EnterTree()
	{
		instance = this;
		// The shared list stays inert until the item or mail view turns it on.
		itemList.ProcessMode = ProcessModeEnum.Disabled;
	}
	public override void _Process(double delta)
	{
		if (Visible)
		{
			switch (currentMenu)
			{
				case Menus.Main:

					// Key index 0 moves back and index 1 moves forward, with wrapping: going back
					// from 0 with maxOption 5 lands on 4.
					if (Input.IsActionJustPressed(Main.keys[0]))
					{
						option--;
						if (option < 0)
						{
							option = maxOption - 1;
						}
						UpdateMenus();
						Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
						return;
					}
					if (Input.IsActionJustPressed(Main.keys[1]))
					{
						option++;
						if (option >= maxOption)
						{
							option = 0;
						}
						UpdateMenus();
						Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
						return;
					}
					if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
					{
						// Main entries by index: 0 items, 1 stats, 2 mail, 3 talk, 4 settings.
						switch (option)
						{
							case 0:
								if (SaveFile.current.lwItems.Count > 0)
								{
									Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
									currentMenu = Menus.Item;
									// Only slots other than None get a line in the list.
									List<string> items = [];
									for (int i = 0; i < SaveFile.current.lwItems.Count; i++)
									{
										if (SaveFile.current.lwItems[i] != Items.IDs.None)
										{
											items.Add(Texts.items[SaveFile.current.lwItems[i]].name);
										}
									}
									itemList.ResetCursor();
									// The first action label stays hidden until an item is picked.
									itemOpt[0].Visible = false;
									itemList.options = items.ToArray();
									itemList.maxItems = 10;
									itemList.SetUp();
									bigBox.Visible = true;
									UpdateMenus();
									itemList.ProcessMode = ProcessModeEnum.Inherit;
									return;
								}
								else
								{
									Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
									return;
								}
							case 1:
								currentMenu = Menus.Stats;
								UpdateMenus();
								Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
								return;
							case 2:
								if (SaveFile.current.letters.Count > 0)
								{
									Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
									currentMenu = Menus.Mail;
									List<string> items = [];
									for (int i = 0; i < SaveFile.current.letters.Count; i++)
									{
										// Unread letters are wrapped in yellow BBCode color tags,
										// and read ones are shown plain.
										if (!SaveFile.current.readLetters.Contains(SaveFile.current.letters[i]))
										{
											items.Add($"[color=yellow]" + Texts.letters[SaveFile.current.letters[i]].name + "[/color]");
										}
										else
										{
											items.Add(Texts.letters[SaveFile.current.letters[i]].name);
										}
									}
									itemList.options = items.ToArray();
									itemList.ResetCursor();
									itemList.maxItems = 10;
									itemList.soul.Visible = true;
									itemList.SetUp();
									bigBox.Visible = true;
									option = 0;
									UpdateMenus();
									return;
								}
								else
								{
									Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
									return;
								}
							case 3:
								Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
								// Exit hides the menu and unpauses the room before the talk
								// starts.
								Exit();
								Talk.DoTalk();
								return;
							case 4:
								Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
								currentMenu = Menus.Settings;
								UpdateMenus();
								return;
							default:
								return;
						}
					}

					if (Input.IsActionJustPressed(Main.keys[5]))
					{
                        Exit();
						return;
					}
					break;
				
				case Menus.Mail:
					// Cursor moves are left to the list itself. Returning here also skips the
					// confirm and cancel checks for that frame.
					if (Input.IsActionJustPressed(Main.keys[0]) || Input.IsActionJustPressed(Main.keys[2]) || Input.IsActionJustPressed(Main.keys[1])  || Input.IsActionJustPressed(Main.keys[3]))
					{
						return;
					}
					if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
					{
						// itemList.current indexes letters directly, because the mail list has one
						// line per letter.
						Main.inEvent = Coroutine.Start(CommonEvents.ReadLetter(Texts.letters[SaveFile.current.letters[itemList.current]], SaveFile.current.letters[itemList.current]));
						Exit();
						return;
					}
					if (Input.IsActionJustPressed(Main.keys[5]))
					{
						// Goes back to the main list with the cursor on the mail entry.
						option = 2;
						Return(option);
						Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
						return;
					}
					break;

				case Menus.Item:
					
					// The list's own soul shows only while browsing; in the action row the menu's
					// soul is used instead.
					itemList.soul.Visible = subOption == 0;
					if (Input.IsActionJustPressed(Main.keys[0]) || Input.IsActionJustPressed(Main.keys[2]))
					{
						// While browsing, these keys belong to the list, so the menu ignores them.
						if (subOption != 1) return;
						option--;
						if (option < 0)
						{
							option = maxOption - 1;
						}
						UpdateMenus();
						Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
						return;
					}
					if (Input.IsActionJustPressed(Main.keys[1]) || Input.IsActionJustPressed(Main.keys[3]))
					{
						if (subOption != 1) return;
						option++;
						if (option >= maxOption)
						{
							option = 0;
						}
						UpdateMenus();
						Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
						return;
					}
					if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
					{
						// The first confirm takes the list position as the item, freezes the list
						// and switches to the three-action row.
						if (subOption == 0)
						{
							itemList.ProcessMode = ProcessModeEnum.Disabled;
							option = itemList.current;
							subOption = 1;
							selected = option;
							option = 0;
							maxOption = 3;
							itemOpt[0].Text = "\t\t" + Texts.common[18];
							itemOpt[1].Text = Texts.common[19];
							itemOpt[2].Text = Texts.common[20];
							itemOpt[0].Visible = true;
							UpdateMenus();
							Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
							return;
						}
						// The second confirm runs the action under the cursor on the selected
						// item.
						lastItem = selected;
						switch (option)
						{
							case 0:
								Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
								Items.UseItem(SaveFile.current.lwItems[selected]);
								Exit();
								return;
							case 1:
								Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
								TextSystem.GetText(Texts.items[SaveFile.current.lwItems[selected]].descriptionLW);
								// Deferred calls run after this frame's processing, so they come
								// after Exit below has already set canInput back to true.
								Player.instance.CallDeferred("StopInput");
								Player.instance.CallDeferred("PartyStop");
								Exit();
								return;
							case 2:
								// A null tossEvent makes this comparison false, so items with no
								// toss event only play the buzzer.
								if (Texts.items[SaveFile.current.lwItems[selected]].tossEvent?.Length > 0)
								{
									Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
									CommonEvents.DoEvent(Texts.items[SaveFile.current.lwItems[selected]].tossEvent);
									Exit();
								}
								else
								{
									Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
								}
								return;
							default:
								return;
						}
					}
					if (subOption == 1)
					{
						// Cancel in the action row goes back only one level, to the list with its
						// cursor on the chosen item. The return keeps the cancel check below from
						// also closing the item view.
						if (Input.IsActionJustPressed(Main.keys[5]))
						{
							subOption = 0;
							option = selected;
							maxOption = SaveFile.current.lwItems.Count;
							itemOpt[0].Visible = false;
							Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
							UpdateMenus();
							itemList.ProcessMode = ProcessModeEnum.Inherit;
							return;
						}
					}

					// Cancel while browsing returns to the main list with the cursor on the items
					// entry.
					if (Input.IsActionJustPressed(Main.keys[5]))
					{
						itemList.ProcessMode = ProcessModeEnum.Disabled;
						option = 0;
						Return(option);
						Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
						return;
					}
					break;
				case Menus.Stats:
					// Cancel goes back with the cursor on the Stats entry of the main list.
					if (Input.IsActionJustPressed(Main.keys[5]))
					{
						Return(1);
						Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
					}
					break;
				case Menus.Settings:
					// Once the settings node is no longer a valid instance, control returns to the
					// main list with option still on the settings entry.
					if (!IsInstanceValid(settings))
					{
						settings = null;
                        currentMenu = Menus.Main;
                        UpdateMenus();
					}
                    break;


			}
		}
	}
	/// <summary>
	/// Puts the main list back with the cursor on opt, hides the action label and the big box, and
	/// redraws. Callers pass 0, 1 or 2 to land on items, stats or mail.
	/// </summary>
	private void Return(int opt = 0)
	{
		currentMenu = Menus.Main;
		option = opt;
		maxOption = 5;
		subOption = 0;
		itemOpt[0].Visible = false;
		bigBox.Visible = false;
		UpdateMenus();
	}
	public void Open()
	{

		// The cursor starts on the first entry every time the menu opens.
		Return();
		Room.current.ProcessMode = ProcessModeEnum.Disabled;
		Player.instance.canInput = false;
		Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
		// Five lines, matching the maxOption of 5 that Return sets.
		mainOpt.Text = Texts.common[21] + "\n" + Texts.common[22] + "\n" + Texts.common[23] + "\n" + Texts.common[16] + "\n" + Texts.common[17];
		Visible = true;
		DWMenu.SetSoul(soul);
        CheckItems();
	}

    /// <summary>
    /// Adds BallOfJunk to the light-world items when it is missing and any dark-world weapon, armor
    /// or item list has entries. The Contains check keeps it from adding a second one.
    /// </summary>
    private void CheckItems()
    {
        if (!SaveFile.current.lwItems.Contains(Items.IDs.BallOfJunk))
		{
			if (SaveFile.current.dwWeapon.Count > 0 || SaveFile.current.dwArmor.Count > 0 || SaveFile.current.dwItems.Count > 0)
				SaveFile.current.lwItems.Add(Items.IDs.BallOfJunk);
        }
    }
    /// <summary>
    /// Undoes Open by restoring player input and room processing and by turning the shared list
    /// off.
    /// </summary>
    public void Exit()
	{
		Visible = false;
		Player.instance.canInput = true;
		itemList.ProcessMode = ProcessModeEnum.Disabled;
		Room.current.ProcessMode = ProcessModeEnum.Inherit;
		Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
	}
	/// <summary>
	/// Gives the lwEquip text of the first party member's slot. A slot counts as empty when its
	/// value is below 0 or its item has no lwEquip text. Slot 1 falls back to slot 2, and anything
	/// else falls back to Texts.common[108]. For example, slot 1 at -1 and slot 2 holding an item
	/// with lwEquip text gives slot 2's text.
	/// </summary>
	private string GetEquip(int slot)
	{
		if (Party.party[0].EQUIP[slot] > -1)
		{
			if (Texts.items[(Items.IDs)Party.party[0].EQUIP[slot]].lwEquip?.Length > 0)
			{
				return Texts.items[(Items.IDs)Party.party[0].EQUIP[slot]].lwEquip;
			}
		}
        if (slot == 1)
        {
			return GetEquip(2);
        }
        return Texts.common[108];
    }
	private void UpdateMenus()
	{
		// The soul is shown by default and the views below hide it as needed; mainText2 is kept
		// only in the stats view.
		soul.Visible = true;
		if (currentMenu != Menus.Stats) mainText2.Text = "";
		itemList.Visible = currentMenu == Menus.Item || currentMenu == Menus.Mail;
		portrait.Visible = currentMenu == Menus.Stats;
		switch (currentMenu)
		{
			case Menus.Main:
				bigBox.Visible = false;
				// The main cursor steps 15 pixels per entry, so option 2 puts it at y = -8.
				soul.Position = new Vector2(-136.5f, -38 + option * 15);
				mainText.Set(line, -1);
				statText.Text = Texts.common[109] + "\n" + Texts.common[91] + "\t" + SaveFile.current.love.ToString()
					+ "\n" + Texts.common[110] + "\t" + Party.LWHP.ToString() + "/" + Party.LWMHP.ToString() + "\n$\t\t" + SaveFile.current.gold.ToString();
				break;
			case Menus.Stats:
                mainText.Set(line, -3);
                mainText.Text = Texts.common[109] + "\n\n" + Texts.common[91] + "\t" + SaveFile.current.love.ToString()
					+ "\n" + Texts.common[110] + "\t" + Party.LWHP.ToString() + "/" + Party.LWMHP.ToString()
					+ "\n\n" + Texts.common[112] + "\t" + Party.LWAtk.ToString() + "\n" + Texts.common[113] + "\t" + Party.LWDef.ToString() + "\n\n" + Texts.common[115] + " " + GetEquip(0) + "\n"
					+ Texts.common[116] + " " + GetEquip(1) + "\n\n" + Texts.common[117] + " " + SaveFile.current.gold.ToString();
				bigBox.Visible = true;
				mainText2.Text = "\n\n\n\n\n" + Texts.common[111] + " " + SaveFile.current.exp.ToString() + "\n" + Texts.common[114] + " 10";
                // Only leader 0 has a portrait, and the hat flag chooses between its two
                // animations.
                if ((int)SaveFile.current.actualLeader == 0)
				{
					if (SaveFile.HasFlag(SaveFile.Flags.HatIsOn))
					{
						portrait.Play("ColeHat");
					}
					else
					{
                        portrait.Play("ColeNormal");
                    }
					
				}
                else
                {
                    portrait.Visible = false;
                }
                // Stopping right after Play holds the chosen animation still instead of running
                // it.
                portrait.Stop();
				break;
			case Menus.Mail:
                mainText.Set(line, 0);
				mainText.Text = "";
				soul.Visible = false;
                itemList.ProcessMode = ProcessModeEnum.Inherit;
                break;
			case Menus.Item:
				mainText.Text = "";
                mainText.Set(line, 2);
                // In the action row the soul moves to the optPos x of the highlighted action.
                // While browsing it stays hidden and the list's soul is shown.
                if (subOption == 1)
				{
					soul.Position = new Vector2(optPos[option], 70);
				}
				soul.Visible = subOption != 0;
				break;
			case Menus.Settings:
				mainText.Text = "";
				soul.Visible = false;
				bigBox.Visible = true;
				// A new Settings scene is loaded into the big box each time this view opens, and
				// _Process watches it to know when it has closed.
				bigBox.AddChild(settings = GD.Load<PackedScene>("res://Objects/UI/Settings.tscn").Instantiate<Settings>());
                settings.Position = new Vector2(25, 20);
                break;
		}
	}
}
