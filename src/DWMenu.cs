/*
 * Runs the overworld pause menu as one shared instance. Open resets its state and freezes the
 * room. Each frame, _Process slides the letterbox bars in and then passes input to the handler of
 * currentMenu, which moves the cursor and calls UpdateMenus to redraw the page. The same frame
 * logic can show only the party HP bar: for a count of frames while showHP is positive, or with no
 * time limit at -200. It slides the bars away once Exit sets closing or the count runs out. The
 * cursor lives in a few shared integers whose meaning changes per page, so each input handler and
 * UpdateMenus must agree on it. Using and equipping items write straight into the current save's
 * lists and the members' EQUIP arrays.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class DWMenu : Control {
	/// <summary>
	/// Backgrounds for equipMenu: index 0 on the Equip page, index 1 on the Magic page.
	/// </summary>
	private static readonly Texture2D[] menuBg = {
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/PauseEquip.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/PauseMagic.tres")
	};

	public static readonly Texture2D soulTex = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Soul.tres");

	/// <summary>
	/// SetSoul uses this in hard mode unless Kanako leads, or is the only member.
	/// </summary>
	public static readonly Texture2D soulHollowTex = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/SoulHollow.tres");

	/// <summary>
	/// Index 0 is the top bar and index 1 the bottom bar holding the party HP; _Process and ShowHP
	/// slide them vertically between hidden and shown heights.
	/// </summary>
	[Export] public Control[] letterBox;

	/// <summary>
	/// Indexed by position in the active party, not by party ID; their icons place the cursor and
	/// heal numbers, and their diag labels show item remarks.
	/// </summary>
	[Export] public PartyHUD[] partyHUDs;

	[Export] public Control mainBox;

	[Export] private Sprite2D equipMenu;

	[Export] public Control battleBG;

	[Export] public Control bulletBoardPivot;

	[Export] public Control overlayCounter;

	[Export] private RichTextLabel mainText;

	[Export] private RichTextLabel money;

	[Export] private RichTextLabel menuDesc;

	[Export] private RichTextLabel itemDesc;

	[Export] public RichTextLabel battleText;

	[Export] public RichTextLabel tpText;

	[Export] public RichTextLabel battleText2;

	[Export] public RichTextLabel battleDesc;

	/// <summary>
	/// Tab labels of the item page; the one at subOption is tinted yellow.
	/// </summary>
	[Export] public RichTextLabel[] itemOpt;

	/// <summary>
	/// Recoloured and retextured by SetSoul; soulBody is the node the input handlers move as the
	/// cursor.
	/// </summary>
	[Export] public Sprite2D soul;

	[Export] public Sprite2D grazeIndicator;

	[Export] public Sprite2D grazeExtra;

	/// <summary>
	/// Main page buttons in main-option order (Items, Equip, Magic, the talk option, Settings); on
	/// the main page the cursor sits on menuButtons[option].
	/// </summary>
	[Export] public Sprite2D[] menuButtons;

	/// <summary>
	/// Shows one tab of up to three members; UpdatePartyHead fills them.
	/// </summary>
	[Export] public Sprite2D[] partyHeads;

	/// <summary>
	/// _Process slides tpBar[0] to x -140 in a battle without a special board or during an active
	/// FightingGame, and to -180 otherwise.
	/// </summary>
	[Export] public Sprite2D[] tpBar;

	/// <summary>
	/// Tab arrows, shown only when the active party has more than three members.
	/// </summary>
	[Export] public Sprite2D[] partyArrow;

	[Export] public Sprite2D[] itemArrow;

	/// <summary>
	/// UpdateMenus uses index 1 for the lit button and index 2 for the others.
	/// </summary>
	[Export] public Color[] buttonColors;

	[Export] public Color[] TPColors;

	[Export] public NinePatchRect bulletBoard;

	[Export] public NinePatchRect battleCover;

	[Export] public ShapeCast2D soulHitbox;

	[Export] public ShapeCast2D soulOutlineCheck;

	[Export] public Area2D soulGrazebox;

	[Export] public AnimatedSprite2D battlePortrait;

	[Export] public CharacterBody2D soulBody;

	[Export] private Node2D buttons;

	/// <summary>
	/// Tracks the 48-row equipment list; its current value follows maxOption.
	/// </summary>
	[Export] private ScrollBar scrollBar;

	[Export] public Sprite2D soulOutlineSprite;

	[Export] public Sprite2D soulOverlay;

	/// <summary>
	/// Where heal numbers rise for each party member, indexed by Party.IDs.
	/// </summary>
	[Export] public Node2D[] dmgNumberPivots;

	/// <summary>
	/// The sprite material whose "difference" colour tints a member flashing as it heals.
	/// </summary>
	public static readonly Material playerPortraitExtra = GD.Load<Material>("res://Materials/SpriteBase.tres");

	public static readonly Vector2 defaultLetterbox2Pos = new(-161, 48);

	public static readonly Vector2 boardCenter = new(0, -35);

	public enum BoardSides { Left, Right, Up, Down }
	/// <summary>
	/// Items, Equip and Magic follow Main in the order of main options 0 to 2, which UpdateMenus
	/// relies on to light the open page's button.
	/// </summary>
	public enum Menus { Main, Items, Equip, Magic, Settings }

	/// <summary>
	/// Cursor coordinates of the item page: entries 0 to 2 are the x of the three tabs, 3 and 4 the
	/// x of the left and right list columns, 5 the y of the first list row and 6 the row spacing.
	/// </summary>
	private static readonly int[] itemMenuOptSP = { -76, -21, 40, -102, 4, -34, 16 };

	/// <summary>
	/// Kept out of the Magic page list; GetPossibleActs puts Check back at the head only for
	/// members whose doMagicMenu is false.
	/// </summary>
	private static readonly Acts.IDs[] excludeActs = { Acts.IDs.Check, Acts.IDs.KAction, Acts.IDs.JAction, Acts.IDs.AAction };

	/// <summary>
	/// Cursor state shared by all pages. On the item page subOption is the tab (0 usable items, 1
	/// items to toss, 2 key items) and subberOption the step: 0 tabs, 1 to 3 the list, -1 picking a
	/// member, 5 confirming a toss. On Equip, option is the party slot, subOption the step (0
	/// member, 1 slot, 2 list), subberOption the slot (0 weapon, 1 and 2 armor), maxOption the list
	/// row and listLow the bottom visible row. On Magic, maxOption is the act row.
	/// </summary>
	public int option = 0, subOption = 0, maxOption, tpVar, subberOption, selectedParty = -1, listLow;
	public Menus currentMenu = Menus.Main;
	public Settings settings;

	/// <summary>
	/// Act IDs listed on the Magic page, rebuilt on each redraw; MagicInput clamps maxOption
	/// against its length.
	/// </summary>
	private int[] acts;

	/// <summary>
	/// Row texts of the equipment list; the 48 rows match scrollBar.max and the limit of 47 in
	/// EquipInput, and rows past the owned items hold noItem.
	/// </summary>
	private string[] itemListText = new string[48];

	/// <summary>
	/// Refers to the save's dwItems or dwKey list itself, so removing from it in UseItem removes
	/// the item from the save.
	/// </summary>
	private List<Items.IDs> itemList;

	/// <summary>
	/// Slide progress from 0 to moveTime in Main.deltaTime units; it climbs while opening and falls
	/// while closing.
	/// </summary>
	private float move = 0f;

	/// <summary>
	/// A positive value counts down while only the HP bar shows. -200 keeps that bar shown, and
	/// -100 is both the idle value and the open-menu value. A value in (-50, 0], left when the
	/// count runs out, makes _Process start closing.
	/// </summary>
	public float showHP = -100f;

	/// <summary>
	/// closing drives the slide-out in _Process; Exit sets closed and Open clears it.
	/// </summary>
	public bool closing = false, closed = true;


	private const float moveTime = 15f;

	/// <summary>
	/// Set in _EnterTree; the static UseItem acts on this instance.
	/// </summary>
	public static DWMenu instance;

	/// <summary>
	/// Placeholder for an empty equip slot or list row.
	/// </summary>
	public const string noItem = "[color=gray] - - - - - - - - - - - - -";

	/// <summary>
	/// Starts hidden, with both bars parked at the heights the closing slide returns them to.
	/// </summary>
	public override void _EnterTree() {
		instance = this;
		scrollBar.max = 48;
		letterBox[0].Position = new Vector2(letterBox[0].Position.X, -159);
		letterBox[1].Position = new Vector2(letterBox[1].Position.X, 122);
		Visible = false;
		soulBody.Visible = false;
	}

	public override void _Ready() {
		// VisibilityChanged also fires on hiding, which is why Opened checks Visible.
		VisibilityChanged += Opened;
	}

	/// <summary>
	/// Slides the bottom bar toward 48 in battle, 82 for a party of more than three, or else 90.
	/// The weight move / moveTime grows each frame, so the bar arrives as move reaches moveTime; at
	/// move 7.5 it closes half the remaining gap that frame.
	/// </summary>
	void ShowHP(bool inBattle = false) {
		// While the battle is in front (ZIndex 900) with a special board, the bar instead eases
		// toward 125 by a small fixed share of the gap, ignoring move.
		if (inBattle && BattleDR.current.ZIndex == 900) {
			BulletBoards activeBoard = BattleDR.current.activeBoard;
			if (activeBoard != null && activeBoard.special) {
				letterBox[1].Position = new(letterBox[1].Position.X, Mathf.Lerp(letterBox[1].Position.Y, 125, Main.deltaTime * 0.1f));
				return;
			}
		}
		letterBox[1].Position = new(letterBox[1].Position.X, Mathf.Lerp(letterBox[1].Position.Y, inBattle ? 48 : SaveFile.current.activeParty.Count > 3 ? 82 : 90, move / moveTime));
	}

	/// <summary>
	/// Runs whenever the menu becomes visible, whether from Open or from the HP-only display in
	/// _Process.
	/// </summary>
	void Opened() {
		if (Visible) {
			instance.battleBG.Modulate = Main.colorClear;
			for (int i = 0; i < Party.party.Count; i++) {
				Party.party[i].SetTitle();
			}
			CheckItems();
			UpdateSoul();
		}
	}

	void UpdateSoul() {
		SetSoul(soul);
	}

	/// <summary>
	/// Kanako leading, or being the only member, gives a white, vertically flipped soul on the full
	/// texture; otherwise the soul is yellow and hollow in hard mode.
	/// </summary>
	public static void SetSoul(Sprite2D soul) {
		if (SaveFile.current.actualLeader == Party.IDs.Kanako || (SaveFile.current.activeParty.Count == 1 && SaveFile.current.activeParty[0] == (int)Party.IDs.Kanako)) {
			soul.SelfModulate = Main.colorWhite;
			soul.FlipV = true;
			soul.Texture = soulTex;
			return;
		}
		soul.SelfModulate = Main.colorYellow;
		soul.FlipV = false;
		soul.Texture = SaveFile.HasFlag(SaveFile.Flags.HardMode) ? soulHollowTex : soulTex;
	}

	/// <summary>
	/// Keeps the KanakoPhone key item present exactly while the KanakoFollowing flag is set, adding
	/// or removing a single copy.
	/// </summary>
	void CheckItems() {
		if (SaveFile.current.flags.Contains(SaveFile.Flags.KanakoFollowing) && !SaveFile.current.dwKey.Contains(Items.IDs.KanakoPhone)) {
			SaveFile.current.dwKey.Add(Items.IDs.KanakoPhone);
		} else if (!SaveFile.current.flags.Contains(SaveFile.Flags.KanakoFollowing) && SaveFile.current.dwKey.Contains(Items.IDs.KanakoPhone)) {
			SaveFile.current.dwKey.Remove(Items.IDs.KanakoPhone);
		}
	}

	/// <summary>
	/// Each frame it waits out an open settings panel, slides the TP bar, then runs one of three
	/// states: HP-only display, closing slide, or open menu with input.
	/// </summary>
	public override void _Process(double delta) {
		if (settings != null) {
			// Once the settings node has been freed, the main page and the cursor come back.
			if (!GodotObject.IsInstanceValid(settings)) {
				settings = null;
				mainBox.Visible = false;
				currentMenu = Menus.Main;
				soulBody.Visible = true;
			}
			return;
		}

		if (!Visible && showHP <= 0) {
			return;
		}

		if ((BattleDR.current?.started == true && (BattleDR.current.activeBoard == null || !BattleDR.current.activeBoard.special)) || (FightingGame.instance != null && FightingGame.instance.active)) {
			tpBar[0].Position = new(Mathf.Lerp(tpBar[0].Position.X, -140, 0.2f), -33);
		} else {
			tpBar[0].Position = new(Mathf.Lerp(tpBar[0].Position.X, -180, 0.2f), -33);
		}
		// HP-only display: keeps the menu visible and slides the bottom bar in while the showHP
		// count falls.
		if (showHP > 0 || showHP == -200) {
			Visible = true;
			if (FightingGame.instance == null || !FightingGame.instance.active)
				ShowHP(BattleDR.current != null);
			if (move < moveTime) {
				move += Main.deltaTime;
			}

			if (showHP > 0) {
				showHP -= Main.deltaTime;
			}
		} else {
			// The count just ran out: start closing, with move at full so the slide-out begins
			// from the shown state.
			if (showHP > -50) {
				closing = true;
				showHP = -100;
				move = moveTime;
			} else if (closing) {
				// The weight 1 - move / moveTime rises from 0 toward 1 as move falls, so both bars
				// reach their hidden heights as move hits zero and the menu hides.
				letterBox[0].Position = new(letterBox[0].Position.X, Mathf.Lerp(letterBox[0].Position.Y, -159, 1 - move / moveTime));
				letterBox[1].Position = new(letterBox[1].Position.X, Mathf.Lerp(letterBox[1].Position.Y, 122, 1 - move / moveTime));
				if (move > 0) {
					move -= Main.deltaTime;
				} else {
					Visible = false;
					closing = false;
				}
			} else {
				// Open menu: the cursor is redrawn and shown on the first frame after move reaches
				// moveTime, while input is read even during the slide.
				if (move < moveTime) {
					move += Main.deltaTime;
				} else {
					if (!soulBody.Visible) {
						UpdateMenus();
					}
					soulBody.Visible = true;
				}
				letterBox[0].Position = new(letterBox[0].Position.X, Mathf.Lerp(letterBox[0].Position.Y, -122, move / moveTime));
				ShowHP();
				DoInput();
			}
		}
	}

	/// <summary>
	/// Main page: keys[2] and keys[3] wrap over the five buttons (maxOption is 5 here), confirm
	/// opens a page, and keys[5] closes the menu.
	/// </summary>
	void MainInput() {
		if (Input.IsActionJustPressed(Main.keys[2], false)) {
			if (--option < 0) option = maxOption - 1;

			UpdateMenus();
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
		} else if (Input.IsActionJustPressed(Main.keys[3], false)) {
			if (++option >= maxOption) option = 0;

			UpdateMenus();
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
		} else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm], false)) {
			switch (option) {
				case 0:
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					currentMenu = Menus.Items;
					UpdateMenus();
					break;
				case 1:
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					// option becomes the party slot on Equip and Magic, so it restarts at the
					// first member.
					option = 0;
					currentMenu = Menus.Equip;
					UpdateMenus();
					break;
				case 2:
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					option = 0;
					currentMenu = Menus.Magic;
					UpdateMenus();
					break;
				case 3:
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					Exit();
					Talk.DoTalk();
					break;
				case 4:
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					// Hides the cursor and opens the settings scene inside mainBox; _Process then
					// does nothing else until that node is freed.
					mainBox.Visible = true;
					mainText.Text = "";
					soulBody.Visible = false;
					mainBox.AddChild(settings = GD.Load<PackedScene>("res://Objects/UI/Settings.tscn").Instantiate<Settings>());
					settings.Position = new(60, moveTime);
					break;
			}
		} else if (Input.IsActionJustPressed(Main.keys[5], false)) {
			Exit();
		}
	}

	void ItemInput() {
		if (subberOption == 0) {
			soulBody.Position = new(itemMenuOptSP[subOption], -57);
		} else if (subberOption == -1) {
			soulBody.GlobalPosition = partyHUDs[selectedParty].icon.GlobalPosition;
		} else {
			// Even options sit in the left column and odd ones in the right, with rows 16 apart;
			// option 3 is at (4, -34 + 1 * 16) = (4, -18).
			soulBody.Position = new(option % 2 == 0 ? itemMenuOptSP[3] : itemMenuOptSP[4], itemMenuOptSP[5] + Mathf.FloorToInt(option / 2f) * itemMenuOptSP[6]);
		}

		// Toss confirmation: confirm removes the item from dwItems; either key returns to the tabs
		// with the toss tab selected.
		if (subberOption == 5) {
			if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm], false)) {
				Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
				subOption = 1;
				subberOption = 0;
				SaveFile.current.dwItems.Remove(itemList[option]);
				UpdateMenus();
			} else if (Input.IsActionJustPressed(Main.keys[5], false)) {
				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				subOption = 1;
				subberOption = 0;
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm], false)) {
			if (subberOption == 0) {
				// Buzzes on an empty tab: tab 2 checks key items, tabs 0 and 1 the normal items.
				if ((subOption == 2 && SaveFile.current.dwKey.Count == 0) || (subOption < 2 && SaveFile.current.dwItems.Count == 0)) {
					Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
				} else {
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					// Tab 0, 1 or 2 becomes list step 1, 2 or 3.
					subberOption = subOption + 1;
					UpdateMenus();
				}
			} else if (subberOption > 0) {
				// On the toss tab a list confirm asks for confirmation; on the other tabs the item
				// is used, and needs a target unless it is instantUse.
				if (subOption == 1) {
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					subberOption = 5;
					UpdateMenus();
				} else {
					if (Texts.items[itemList[option]].cantUse) {
						Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
						return;
					}
					if (Texts.items[itemList[option]].instantUse) {
						selectedParty = -1;
						Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
						UseItem(selectedParty, itemList[option]);
						return;
					}
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					// Picks a member next, starting with the first; the cursor follows that
					// member's HUD icon.
					subberOption = -1;
					selectedParty = 0;
				}
			} else if (subberOption == -1) {
				// Outside battle, UseItem resets the steps and redraws the page itself.
				UseItem(selectedParty, itemList[option]);
			}
		} else if (Input.IsActionJustPressed(Main.keys[5], false)) {
			// From the tabs, back leaves the page, and option 0 relights the Items button; from
			// any other step it returns to the tabs.
			if (subberOption == 0) {
				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				option = 0;
				currentMenu = Menus.Main;
				UpdateMenus();
			} else {
				Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
				subberOption = 0;
				option = 0;
				selectedParty = -1;
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[0], false)) {
			// keys[0] and keys[1] move a whole row of two, clamped to the first and last item;
			// with 5 items, option 3 plus 2 clamps to 4.
			if (subberOption > 0) {
				if ((option -= 2) < 0) option = 0;

				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[1], false)) {
			if (subberOption > 0) {
				if ((option += 2) >= maxOption) option = maxOption - 1;

				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[2], false)) {
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			if (subberOption == 0) {
				if ((subOption -= 1) < 0) subOption = 2;

				UpdateMenus();
			} else if (subberOption == -1) {
				// Wraps over the active party; the cursor moves there on the next frame through
				// the placement above.
				if ((selectedParty -= 1) < 0) selectedParty = SaveFile.current.activeParty.Count - 1;
			} else {
				if (option > 0) option -= 1;

				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[3], false)) {
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			if (subberOption == 0) {
				if ((subOption += 1) >= 3) subOption = 0;

				UpdateMenus();
			} else if (subberOption == -1) {
				if ((selectedParty += 1) >= SaveFile.current.activeParty.Count) selectedParty = 0;
			} else {
				if (option < maxOption - 1) option += 1;

				UpdateMenus();
			}
		}
	}

	/// <summary>
	/// Magic page: step 0 picks a member with option, and step 1 browses that member's acts with
	/// maxOption as the row. The list is read-only, so confirm does nothing there.
	/// </summary>
	void MagicInput() {
		if (subOption == 0) {
			soulBody.Position = new(soulBody.Position.X, -53);
			// partyHeads shows one tab of three, so the head under the cursor is option modulo 3.
			soulBody.GlobalPosition = new(partyHeads[(int)Main.Repeat(option, 3)].GlobalPosition.X, soulBody.GlobalPosition.Y);
		} else {
			// Act rows are 13 apart, starting at y 1.
			soulBody.Position = new(-2, 1 + 13 * maxOption);
		}

		if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm], false)) {
			if (subOption == 0) {
				Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
				maxOption = 0;
				subOption = 1;
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[5], false)) {
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			if (subOption == 0) {
				// option 2 relights the Magic button on the main page.
				option = 2;
				currentMenu = Menus.Main;
				UpdateMenus();
			} else {
				subOption = 0;
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[0], false)) {
			if (subOption == 1) {
				if (maxOption > 0) maxOption -= 1;

				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[1], false)) {
			if (subOption == 1) {
				// Stops at the last act; an empty list keeps maxOption at 0.
				if (maxOption < acts.Length - 1) maxOption += 1;

				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[2], false)) {
			if (subOption == 0) {
				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				if (--option < 0) option = SaveFile.current.activeParty.Count - 1;

				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[3], false) && subOption == 0) {
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			if (++option >= SaveFile.current.activeParty.Count) option = 0;

			UpdateMenus();
		}
	}

	/// <summary>
	/// Equip page: step 0 picks a member, 1 a slot and 2 an item from that slot's list, shown six
	/// rows at a time with listLow as the bottom row.
	/// </summary>
	void EquipInput() {
		if (subOption == 0) {
			soulBody.Position = new(soulBody.Position.X, -53);
			soulBody.GlobalPosition = new(partyHeads[(int)Main.Repeat(option, 3)].GlobalPosition.X, soulBody.GlobalPosition.Y);
		} else if (subOption == 2 && maxOption <= listLow && maxOption >= listLow - 5) {
			soulBody.Position = new(12, 1 + 13 * (maxOption - listLow + 5));
		}

		if (Input.IsActionJustPressed(Main.keys[5], false)) {
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			if (subOption == 0) {
				// option 1 relights the Equip button.
				option = 1;
				currentMenu = Menus.Main;
				scrollBar.current = 0;
				UpdateMenus();
			} else if (subOption == 1) {
				subberOption = 0;
				subOption = 0;
				UpdateMenus();
			} else {
				subOption = 1;
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm], false)) {
			if (subOption == 0) {
				subOption = 1;
				Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
				UpdateMenus();
			} else if (subOption == 1) {
				scrollBar.current = 0;
				// An empty weapon list buzzes, but armor slots open even when empty, because
				// choosing a row past the armor list unequips.
				if (subberOption == 0 && SaveFile.current.dwWeapon.Count == 0) {
					Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
				} else {
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					subOption = 2;
					UpdateMenus();
				}
			} else if (subberOption == 0 && maxOption >= SaveFile.current.dwWeapon.Count) {
				Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
			} else if (EquipItem(subberOption, SaveFile.current.activeParty[option], maxOption, option)) {
				subOption = 1;
				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[0], false)) {
			if (subOption == 1) {
				// Slots wrap over 0 to 2, and each change restarts the list at the top with rows 0
				// to 5 shown.
				subberOption -= 1;
				maxOption = 0;
				listLow = 5;
				if (subberOption < 0) subberOption = 2;

				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				UpdateMenus();
			} else if (subOption == 2) {
				// Moving above the window scrolls it up one row: with listLow 8, moving maxOption
				// from 3 to 2 makes listLow 7, showing rows 2 to 7.
				if (maxOption > 0) {
					maxOption -= 1;
					if (listLow - 5 > maxOption) listLow -= 1;
				}
				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				UpdateEquipListCurrent();
			}
		} else if (Input.IsActionJustPressed(Main.keys[1], false)) {
			if (subOption == 1) {
				subberOption += 1;
				maxOption = 0;
				listLow = 5;
				if (subberOption > 2) subberOption = 0;

				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				UpdateMenus();
			} else if (subOption == 2) {
				// Row 47 is the last of the 48; moving below the window scrolls it down one row.
				if (maxOption < 47) {
					maxOption += 1;
					if (listLow < maxOption) listLow += 1;
				}
				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				UpdateEquipListCurrent();
			}
		} else if (Input.IsActionJustPressed(Main.keys[2], false)) {
			if (subOption == 0) {
				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				if (--option < 0) option = SaveFile.current.activeParty.Count - 1;

				UpdateMenus();
			}
		} else if (Input.IsActionJustPressed(Main.keys[3], false) && subOption == 0) {
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			if (++option >= SaveFile.current.activeParty.Count) option = 0;

			UpdateMenus();
		}
	}

	/// <summary>
	/// Settings has no case here; its own scene handles input while _Process waits.
	/// </summary>
	void DoInput() {
		switch (currentMenu) {
			case Menus.Main:
				MainInput();
				break;
			case Menus.Items:
				ItemInput();
				break;
			case Menus.Magic:
				MagicInput();
				break;
			case Menus.Equip:
				EquipInput();
				break;
		}
	}

	/// <summary>
	/// Puts entry item of the slot's spare list on member playerID, returning false when nothing
	/// changed. Slot 0 draws from dwWeapon; slots 1 and 2 draw from dwArmor.
	/// </summary>
	bool EquipItem(int slot, int playerID, int item, int playerIndex) {
		if (slot == 0) {
			Items.IDs id = SaveFile.current.dwWeapon[item];
			// Equipping is allowed when the item has no partyOnly owner or that owner is this
			// member, and its refuse list does not name the member. A refusal still shows the
			// party's remarks.
			if ((Texts.items[id].partyOnly == null || (int)Texts.items[id].partyOnly == playerID) && Texts.items[id].refuse?.Contains((Party.IDs)playerID) != true) {
				Audio.PlaySound("snd_equip_ch1.wav");
				// Swap: the new item leaves the list and the old one, if any, is added at its end,
				// so list order changes with each swap.
				int old = Party.party[playerID].EQUIP[slot];
				Party.party[playerID].EQUIP[slot] = (int)id;
				SaveFile.current.dwWeapon.RemoveAt(item);
				if (old != -1) {
					SaveFile.current.dwWeapon.Add((Items.IDs)old);
				}
				ShowDiagBlurb(id, playerID);
			} else {
				Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
				ShowDiagBlurb(id, playerID);
				return false;
			}
		} else {
			// An index past the end of dwArmor throws, and the catch treats it as an empty row: it
			// returns the worn armor to dwArmor, or buzzes if the slot is already empty.
			try {
				Items.IDs id = SaveFile.current.dwArmor[item];
				if ((Texts.items[id].partyOnly == null || (int)Texts.items[id].partyOnly == playerID) && Texts.items[id].refuse?.Contains((Party.IDs)playerID) != true) {
					Audio.PlaySound("snd_equip_ch1.wav");
					int old = Party.party[playerID].EQUIP[slot];
					Party.party[playerID].EQUIP[slot] = (int)id;
					SaveFile.current.dwArmor.RemoveAt(item);
					if (old != -1) {
						SaveFile.current.dwArmor.Add((Items.IDs)old);
					}
					ShowDiagBlurb(id, playerID);
				} else {
					Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
					ShowDiagBlurb(id, playerID);
					return false;
				}
			} catch {
				if (Party.party[playerID].EQUIP[slot] == -1) {
					Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
					return false;
				} else {
					Audio.PlaySound("snd_equip_ch1.wav");
					SaveFile.current.dwArmor.Add((Items.IDs)Party.party[playerID].EQUIP[slot]);
					Party.party[playerID].EQUIP[slot] = -1;
				}
			}
		}

		// Refreshes the title, stats, list rows and HUD after any change.
		Party.party[playerID].SetTitle();
		Party.UpdateStats();
		UpdateEquipList();
		Party.UpdateHUD();

		return true;
	}

	/// <summary>
	/// Shows partyDiag[user][member ID] on each active member's HUD for mesTime 240. The
	/// partyDiagAlt table is used instead when Kanako follows and Cole is not in the party.
	/// </summary>
	void ShowDiagBlurb(Items.IDs id, int user) {
		if (Texts.items[id].partyDiag?.Length > 0) {
			for (int i = 0; i < SaveFile.current.activeParty.Count; i++) {
				if (!SaveFile.HasFlag(SaveFile.Flags.ColeInParty) && SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing) && Texts.items[id].partyDiagAlt?.Length > 0) {
					partyHUDs[i].diag.Text = Texts.items[id].partyDiagAlt[user][SaveFile.current.activeParty[i]];
				} else { 
					partyHUDs[i].diag.Text = Texts.items[id].partyDiag[user][SaveFile.current.activeParty[i]];
				}
				partyHUDs[i].mesTime = 240;
			}
		}
	}

	/// <summary>
	/// Applies an item; selectedParty is -1 for items without a target. The heal field codes the
	/// effect: -2 heals 9999 if the member is down and half max HP otherwise, 50000 and above heals
	/// every active member, and other positive values heal the chosen member.
	/// </summary>
	public static void UseItem(int selectedParty, Items.IDs id) {
		Items.lastUsed = id;
		if (selectedParty > -1 && Texts.items[id].heal < 50000) {
			int healAmt = Texts.items[id].heal;
			// healVariant, indexed by party ID, overrides heal for the target.
			if (Texts.items[id].healVariant?.Length > 0) {
				healAmt = Texts.items[id].healVariant[SaveFile.current.activeParty[selectedParty]];
			}

			if (Texts.items[id].heal == -2) {
				Party.party[SaveFile.current.activeParty[selectedParty]].Heal(Party.party[SaveFile.current.activeParty[selectedParty]].HP <= 0 ? 9999 : Party.party[SaveFile.current.activeParty[selectedParty]].MAXHP / 2, true);
				if (BattleDR.current == null) {
					Node floatTxt = BattleDR.ShowFloatingText((Party.party[SaveFile.current.activeParty[selectedParty]].MAXHP / 2).ToString(), instance.partyHUDs[selectedParty].icon.GlobalPosition, Main.colorGreen);
					// Outside battle, the number moves to the camera UI and always processes, so
					// it animates whatever mode its old parent is in.
					floatTxt.ProcessMode = ProcessModeEnum.Always;
					floatTxt.Reparent(CameraController.instance.ui, true);
				}
			} else if (healAmt > 0) {
				// A variant can carry the 50000 offset yet still heals only the target; 50020
				// heals 20.
				if (healAmt >= 50000) healAmt -= 50000;
				Party.party[SaveFile.current.activeParty[selectedParty]].Heal(healAmt, true);
				if (BattleDR.current == null) {
					Node floatTxt = BattleDR.ShowFloatingText(healAmt.ToString(), instance.partyHUDs[selectedParty].icon.GlobalPosition, Main.colorGreen);
					floatTxt.ProcessMode = ProcessModeEnum.Always;
					floatTxt.Reparent(CameraController.instance.ui, true);
				}
			}

			if (BattleDR.current == null) {
				instance.ShowDiagBlurb(id, SaveFile.current.activeParty[selectedParty]);
			}
		}
		// Party-wide heal: heal 50030 heals each active member by 30, and the remarks use user 0.
		if (Texts.items[id].heal >= 50000) {
			int healAmt = Texts.items[id].heal - 50000;
			for (int i = 0; i < SaveFile.current.activeParty.Count; i++) {
				Party.party[SaveFile.current.activeParty[i]].Heal(healAmt);
				if (BattleDR.current == null) {
					Node floatTxt = BattleDR.ShowFloatingText(healAmt.ToString(), instance.partyHUDs[i].icon.GlobalPosition, Main.colorGreen);
					floatTxt.ProcessMode = ProcessModeEnum.Always;
					floatTxt.Reparent(CameraController.instance.ui, true);
				}
			}
			if (BattleDR.current == null) {
				instance.ShowDiagBlurb(id, 0);
			}
		}

		// Outside battle, the item is consumed by its position option in itemList, so option must
		// still point at it.
		if (BattleDR.current == null) {
			// An item with an event runs it and closes the menu; otherwise the page returns to its
			// tabs.
			if (Texts.items[id].callEvent?.Length > 1) {
				CommonEvents.DoEvent(Texts.items[id].callEvent);
				if (!Texts.items[id].nonConsumable) {
					instance.itemList.RemoveAt(instance.option);
				}
				instance.Exit();
			} else {
				if (!Texts.items[id].nonConsumable) {
					instance.itemList.RemoveAt(instance.option);
				}
				instance.subberOption = 0;
				instance.option = 0;
				instance.selectedParty = -1;
				Party.UpdateHUD();
				instance.UpdateMenus();
			}
		}
	}

	/// <summary>
	/// Starts the slide-out in _Process, gives control back to the player, and re-enables the room
	/// through a deferred call.
	/// </summary>
	public void Exit() {
		closing = true;
		closed = true;
		Player.instance.EndInteraction();
		soulBody.Visible = false;
		mainBox.Visible = false;
		Room.current.CallDeferred(Room.MethodName.EnableProcess);
	}

	/// <summary>
	/// Resets to the main page with the cursor hidden until the slide-in ends, and stops the room
	/// processing while the menu is open.
	/// </summary>
	public void Open() {
		currentMenu = Menus.Main;
		option = 0;
		move = 0;
		maxOption = 5;
		subOption = 0;
		Visible = true;
		soulBody.Visible = false;
		closing = false;
		closed = false;
		letterBox[0].Visible = true;
		showHP = -100;
		Room.current.ProcessMode = ProcessModeEnum.Disabled;
		// Links the party panels, which nothing else does before the first battle or a join.
		Party.UpdateHUD();
		UpdateMenus();
	}

	/// <summary>
	/// Redraws the page of currentMenu from option, subOption and subberOption; the input methods
	/// call it after each change. On the equip and power pages, child 0 of equipMenu shows the
	/// member (the equipped items, or the title), child 3 the stats and child 4 the list.
	/// </summary>
	void UpdateMenus() {
		money.Text = "D$ " + SaveFile.current.dollars;
		// The button of the open page stays lit; the buttons count from Items, Menus from Main.
		int lit = currentMenu == Menus.Main ? option : (int)currentMenu - 1;
		for (int i = 0; i < menuButtons.Length; i++) {
			menuButtons[i].SelfModulate = buttonColors[lit == i ? 1 : 2];
		}
		mainBox.Visible = currentMenu == Menus.Items;
		equipMenu.Visible = currentMenu is Menus.Equip or Menus.Magic;
		scrollBar.Visible = currentMenu == Menus.Equip;
		menuDesc.Text = "";
		itemDesc.Text = "";
		RichTextLabel info = equipMenu.GetChild<RichTextLabel>(0);
		switch (currentMenu) {
			case Menus.Main:
				maxOption = 5;
				// The item page can be left on any tab, or closed from its list by an item's event;
				// every page starts from its first step.
				subOption = subberOption = 0;
				soulBody.GlobalPosition = menuButtons[option].GlobalPosition;
				break;
			case Menus.Items:
				// Aliases the save's own list; maxOption becomes its count so the cursor can be
				// clamped.
				itemList = subOption == 2 ? SaveFile.current.dwKey : SaveFile.current.dwItems;
				maxOption = itemList.Count;
				for (int i = 0; i < itemOpt.Length; i++) {
					itemOpt[i].Modulate = i == subOption ? Main.colorYellow : Main.colorWhite;
				}
				// Two items a row, matching the cursor columns; an item about to be tossed is red.
				string list = "";
				for (int i = 0; i < itemList.Count; i++) {
					string name = Texts.items[itemList[i]].name;
					// Odd positions end a line, so the list shows two names per row.
					list += (subberOption == 5 && i == option ? "[color=red]" + name + "[/color]" : name) + (i % 2 == 0 ? "\t" : "\n");
				}
				mainText.Text = list;
				// The description shows only in a list step with the cursor on an item.
				if (subberOption != 0 && option < itemList.Count) {
					itemDesc.Text = Texts.items[itemList[option]].descriptionDW;
				}
				break;
			case Menus.Equip:
				equipMenu.Texture = menuBg[0];
				UpdatePartyHead();
				Battlers member = Party.party[SaveFile.current.activeParty[option]];
				string equipped = "";
				// Lists the three slots; in the slot and list steps the chosen slot is yellow.
				for (int i = 0; i < 3; i++) {
					string name = member.EQUIP[i] > -1 ? Texts.items[(Items.IDs)member.EQUIP[i]].name : noItem;
					equipped += (subOption > 0 && i == subberOption ? "[color=yellow]" + name + "[/color]" : name) + "\n";
				}
				info.Text = equipped;
				// A slot's list opens at the top.
				if (subOption < 2) {
					maxOption = 0;
					listLow = 5;
				}
				if (subOption == 1) {
					// Slot rows are 13 apart, with the cursor 6 to the left of the text.
					soulBody.GlobalPosition = info.GlobalPosition + new Vector2(-6, 7 + 13 * subberOption);
				}
				UpdateEquipList();
				break;
			case Menus.Magic:
				equipMenu.Texture = menuBg[1];
				UpdatePartyHead();
				int id = SaveFile.current.activeParty[option];
				string[] title = Texts.titles[Party.party[id].title];
				// Name and level go on the first line, then the two title lines; a missing title
				// leaves them blank.
				info.Text = Party.party[id].name + "  " + Texts.common[92] + " " + Party.party[id].LV + "\n" + title?[0] + "\n[color=gray]" + title?[1];
				acts = GetPossibleActs(id);
				string actList = "";
				for (int i = 0; i < acts.Length; i++) {
					actList += Texts.skills[(Acts.IDs)acts[i]].name + "\n";
				}
				RichTextLabel label = equipMenu.GetChild<RichTextLabel>(4);
				label.Text = actList;
				label.Position = new(4, -6);
				// In the list step, the act under maxOption shows its menu text and, if it costs
				// TP, its percentage.
				if (subOption == 1 && maxOption < acts.Length) {
					Texts.SkillData skill = Texts.skills[(Acts.IDs)acts[maxOption]];
					menuDesc.Text = skill.menuDesc + (skill.TP > 0 ? "\n[color=#ED7117]" + skill.TP + "% TP" : "");
				}
				ShowCharStats(id, equipMenu.GetChild<RichTextLabel>(3));
				break;
		}
	}

	/// <summary>
	/// Outside the list step, refills the 48 rows from the weapon or armor list of the current
	/// slot; in the list step the rows stay as drawn. Then it redraws the window.
	/// </summary>
	void UpdateEquipList() {
		if (subOption != 2) {
			if (subberOption == 0) {
				for (int i = 0; i < itemListText.Length; i++) {
					if (i >= SaveFile.current.dwWeapon.Count) {
						itemListText[i] = noItem;
					} else {
						itemListText[i] = Texts.items[SaveFile.current.dwWeapon[i]].name;
					}
				}
			} else {
				for (int i = 0; i < itemListText.Length; i++) {
					if (i >= SaveFile.current.dwArmor.Count) {
						itemListText[i] = noItem;
					} else {
						itemListText[i] = Texts.items[SaveFile.current.dwArmor[i]].name;
					}
				}
			}
		}
		UpdateEquipListCurrent();
	}

	/// <summary>
	/// Builds the act list: Check first unless doMagicMenu, then each of the member's acts not in
	/// excludeActs whose needFlags and neededMembers are met. An act with needEquip is dropped when
	/// HasEquip returns 0 for those items.
	/// </summary>
	int[] GetPossibleActs(int id) {
		List<int> acts = new();
		if (!Party.party[id].doMagicMenu) {
			acts.Add((int)Acts.IDs.Check);
		}
		for (int i = 0; i < Party.party[id].acts.Count; i++) {
			bool hasEquip = true;
			if (Texts.skills[Party.party[id].acts[i]].needEquip?.Count > 0) {
				if (Party.party[id].HasEquip(Texts.skills[Party.party[id].acts[i]].needEquip.ToArray()) == 0) {
					hasEquip = false;
				}
			}
			if (!excludeActs.Contains(Party.party[id].acts[i]) && hasEquip && (Texts.skills[Party.party[id].acts[i]].needFlags == null || SaveFile.HasFlags(Texts.skills[Party.party[id].acts[i]].needFlags)) && (Texts.skills[Party.party[id].acts[i]].neededMembers == null || Party.HasMembers(Texts.skills[Party.party[id].acts[i]].neededMembers))) {
				acts.Add((int)Party.party[id].acts[i]);
			}
		}
		return acts.ToArray();
	}

	/// <summary>
	/// Draws the six visible rows ending at listLow, the description of the row under maxOption,
	/// the scroll bar and the stat preview.
	/// </summary>
	void UpdateEquipListCurrent() {
		RichTextLabel label = equipMenu.GetChild<RichTextLabel>(4);
		UpdateEquipListCurrent(ref listLow, label, ref itemListText, 6);
		UpdateEquipDesc(subberOption == 0 ? Items.Type.Weapon : Items.Type.Equip);
		label.Position = new(18, -6);

		scrollBar.current = maxOption;
		scrollBar.Update();
		GetEquipPreview();
	}

	/// <summary>
	/// Previews only in the list step, and never an item that partyOnly reserves for another
	/// member; other cases show plain stats.
	/// </summary>
	void GetEquipPreview() {
		Items.IDs preview = Items.IDs.None;
		if (subOption == 2) {
			if (subberOption == 0) {
				if (maxOption < SaveFile.current.dwWeapon.Count) {
					preview = SaveFile.current.dwWeapon[maxOption];
				}
			} else if (maxOption < SaveFile.current.dwArmor.Count) {
				preview = SaveFile.current.dwArmor[maxOption];
			}

			if (preview != Items.IDs.None && Texts.items[preview].partyOnly != null && Texts.items[preview].partyOnly != (Party.IDs)SaveFile.current.activeParty[option]) {
				preview = Items.IDs.None;
			}
		}
		ShowCharStats(SaveFile.current.activeParty[option], equipMenu.GetChild<RichTextLabel>(3), preview);
	}

	/// <summary>
	/// A row past the end of the list clears the description.
	/// </summary>
	void UpdateEquipDesc(Items.Type type) {
		switch (type) {
			case Items.Type.Weapon:
				if (maxOption < SaveFile.current.dwWeapon.Count) {
					itemDesc.Text = Texts.items[SaveFile.current.dwWeapon[maxOption]].descriptionDW;
				} else {
					itemDesc.Text = "";
				}
				break;
			case Items.Type.Equip:
				if (maxOption < SaveFile.current.dwArmor.Count) {
					itemDesc.Text = Texts.items[SaveFile.current.dwArmor[maxOption]].descriptionDW;
				} else {
					itemDesc.Text = "";
				}
				break;
		}
	}

	/// <summary>
	/// Writes rows low - amt + 1 through low, one per line; low 5 with amt 6 gives rows 0 to 5. low
	/// must lie between amt - 1 and list.Length - 1.
	/// </summary>
	public static void UpdateEquipListCurrent(ref int low, RichTextLabel label, ref string[] list, int amt = 6) {
		if (list == null) {
			return;
		}
		string tempTxt = "";
		for (int i = low - (amt - 1); i <= low; i++) {
			tempTxt += list[i] + "\n";
		}
		label.Text = tempTxt;
	}

	/// <summary>
	/// With more than three members, arrow 0 shows on the first tab (option 0 to 2) and arrow 1 on
	/// the other.
	/// </summary>
	void UpdatePartyArrow() {
		if (SaveFile.current.activeParty.Count > 3) {
			partyArrow[0].Visible = option < 3;
			partyArrow[1].Visible = !partyArrow[0].Visible;
		} else {
			partyArrow[0].Visible = false;
			partyArrow[1].Visible = false;
		}
	}

	/// <summary>
	/// Shows the tab of three that holds option. With option 4, tabNum is 3 and trueOption is 1, so
	/// the heads show members from index 3 and head 1 is lit.
	/// </summary>
	void UpdatePartyHead() {
		int tabNum = Mathf.FloorToInt(option / 3f) * 3;
		int trueOption = (int)Main.Repeat(option, 3);
		for (int i = 0; i < partyHeads.Length; i++) {
			partyHeads[i].Visible = i < partyHeads.Length && i < SaveFile.current.activeParty.Count - tabNum;
			if (partyHeads[i].Visible) {
				// The texture is loaded by the member's id name followed by Head.tres.
				partyHeads[i].Texture = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/" + Party.party[SaveFile.current.activeParty[i + tabNum]].id.ToString() + "Head.tres");
				partyHeads[i].Modulate = trueOption == i ? Main.colorWhite : Main.colorDark;
			}
		}
		UpdatePartyArrow();
	}

	/// <summary>
	/// Writes three stat lines, then three info lines. With a preview, StatPreview gives the stats
	/// after equipping it in slot subberOption; raised values show cyan and lowered ones red.
	/// </summary>
	void ShowCharStats(int charID, RichTextLabel textObj, Items.IDs preview = Items.IDs.None) {
		string[] statValues = new string[3];
		if (preview != Items.IDs.None) {
			int[] oldStats = { Party.party[charID].ATK, Party.party[charID].DEF, Party.party[charID].MAGIC };
			int[] newStats = Party.StatPreview(charID, preview, subberOption);

			for (int i = 0; i < 3; i++) {
				if (newStats[i] == oldStats[i]) {
					statValues[i] = newStats[i].ToString();

				} else if (newStats[i] > oldStats[i]) {
					statValues[i] = "[color=cyan]" + newStats[i].ToString() + "[/color]";
				} else {
					statValues[i] = "[color=red]" + newStats[i].ToString() + "[/color]";
				}
			}
		} else {
			statValues = new[] { Party.party[charID].ATK.ToString(), Party.party[charID].DEF.ToString(), Party.party[charID].MAGIC.ToString() };
		}

		string textToStore = $"[img]res://Sprites/Menus/Menu Sprites/StatAtk.tres[/img] {Texts.common[9]}{statValues[0]}" +
							$"\n[img]res://Sprites/Menus/Menu Sprites/StatDef.tres[/img] {Texts.common[10]}{statValues[1]}" +
							$"\n[img]res://Sprites/Menus/Menu Sprites/StatMagic.tres[/img] {Texts.common[11]}{statValues[2]}" +
							"\n";

		// Each pass ends its line, so there are always three info lines even when a case writes
		// nothing. On Magic they hold values for Clover, Kanako and Axis; elsewhere, the effect of
		// each equip slot.
		for (int i = 0; i < 3; i++, textToStore += "\n") {
			if (currentMenu == Menus.Magic) {
				switch (charID) {
					case (int)Party.IDs.Clover:
						switch (i) {
							case 0:
								// Shows the apprehended count, or ??? while it is zero.
								if (SaveFile.current.apprehended.Count > 0) {
									textToStore += Texts.common[5] + SaveFile.current.apprehended.Count.ToString();
								} else {
									textToStore += "[color=gray]???[/color]";
								}
								break;
							case 1:
								textToStore += Texts.common[149] + Texts.common[SaveFile.HasFlag(SaveFile.Flags.SpareMore) ? 150 : 151];
								break;
							case 2:
								textToStore += Texts.common[6] + "[img]res://Sprites/Menus/Menu Sprites/StatGuts.tres[/img]";
								break;
						}
						break;
					case (int)Party.IDs.Kanako:
						switch (i) {
							case 0:
								textToStore += Texts.common[7] + (70 + SaveFile.KanakoScore()).ToString();
								break;
							case 1:
								textToStore += Texts.common[8];
								// One icon, or two with the FluffyBand.
								int fluffIcons = 1;
								if (Party.party[(int)Party.IDs.Kanako].HasEquip(Items.IDs.FluffyBand) > 0) {
									fluffIcons++;
								}
								for (int j = 0; j < fluffIcons; j++) {
									textToStore += "[img]res://Sprites/Menus/Menu Sprites/StatFluff.tres[/img]";
								}
								break;
							case 2:
								textToStore += Texts.common[6];
								// One icon per 5 of kanakoAngry plus one, and one more with the
								// MetalKanabo: 12 gives 3, or 4 with it. Above five, a single icon
								// is shown with a count.
								int gutsIcons = Mathf.FloorToInt(SaveFile.current.values[SaveFile.kanakoAngry] / 5f) + 1;
								if (Party.party[(int)Party.IDs.Kanako].HasEquip(Items.IDs.MetalKanabo) > 0) {
									gutsIcons++;
								}
								if (gutsIcons > 5) {
									textToStore += $"[img]res://Sprites/Menus/Menu Sprites/StatGuts.tres[/img] x {gutsIcons}";
								} else {
									for (int j = 0; j < gutsIcons; j++) {
										textToStore += "[img]res://Sprites/Menus/Menu Sprites/StatGuts.tres[/img]";
									}
								}
								break;
						}
						break;
					case (int)Party.IDs.Axis:
						switch (i) {
							case 0:
								textToStore += Texts.common[56] + (SaveFile.HasFlag(SaveFile.Flags.BunBunEvent1) ? "46" : "67");
								break;
							case 2:
								textToStore += Texts.common[6] + "[img]res://Sprites/Menus/Menu Sprites/StatGuts.tres[/img] [img]res://Sprites/Menus/Menu Sprites/StatGuts.tres[/img]";
								break;
						}
						break;
				}
			} else {
				// The slot being changed shows the previewed item's effect instead of the worn
				// one.
				if (i == subberOption && preview != Items.IDs.None) {
					if (Texts.items[preview].equipEffect?.Length > 0) {
						textToStore += Texts.items[preview].equipEffect;
					} else {
						textToStore += " " + "[color=gray] " + Texts.common[4] + "[/color]";
					}
				} else {
					// An empty slot, or one without effect text, shows the gray placeholder.
					if (Party.party[charID].EQUIP[i] <= -1 || !(Texts.items[(Items.IDs)Party.party[charID].EQUIP[i]].equipEffect?.Length > 1)) {
						textToStore += " " + "[color=gray] " + Texts.common[4] + "[/color]";
					} else {
						textToStore += Texts.items[(Items.IDs)Party.party[charID].EQUIP[i]].equipEffect;
					}
				}
			}
		}
		textObj.Text = textToStore;
	}
}
