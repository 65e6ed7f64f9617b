/*
 * Shows a chapter-select list in which each chapter row is drawn locked or unlocked by comparing
 * it with Settings.file.unlocked, and one extra row follows the chapters. The selected row is
 * tinted yellow. Becoming visible resets the selection and starts an ease-in that _Process
 * continues each frame. Up and down input moves the selection and rebuilds both labels through
 * UpdateSelected. The static SetFlags takes a chosen index and writes cumulative save, party and
 * inventory state so play can begin at that point.
 */
using Godot;
using System.Text;

public partial class ChapterList : RichTextLabel
{
	[Export] Sprite2D[] chapterIcons;
	[Export] Sprite2D cursor;
	[Export] RichTextLabel chapterNames;
	/// <summary>
	/// Index 0 is the locked-chapter icon, and chapter i uses index i + 1 when unlocked, so this
	/// array needs one more entry than chapterIcons.
	/// </summary>
	readonly Texture2D[] chIcons = { GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ch0.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ch1.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ch2.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ch3.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ch4.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ch5.tres")
	};
	readonly Vector2 returnPos = new(-10, 182);
	readonly Vector2 targetPos = new(-102, -94);
	readonly Vector2 scale = new(0, 0.75f);
	public int selected, max;
	bool hide = default;
	float hideTime;
	const float hideTotalTime = 60;

	public override void _Ready() {
		VisibilityChanged += VisChange;
		// Counts one row beyond the chapter icons: with 5 icons, max is 6 and index 5 is the final
		// non-chapter row.
		max = chapterIcons.Length + 1;
	}
	void VisChange() {
		if (Visible) {
			// Starts 30 units below targetPos and fully transparent so _Process can ease it in,
			// and each showing puts the selection back on the first row.
			Position = targetPos + Vector2.Down * 30;
			Modulate = Main.colorClear;
			selected = 0;
			UpdateSelected();
		}
	}
	/// <summary>
	/// Eases into place while shown and moves the cursor; MainMenu acts on confirm and cancel.
	/// </summary>
	public override void _Process(double delta) {
		if (!Visible) return;
		// Moves 20% of the remaining distance each frame, so the ease-out depends on frame rate.
		Position = Position.Lerp(targetPos, 0.2f);
		Modulate = Modulate.Lerp(Main.colorWhite, 0.2f);
		// Selection is clamped to 0..max-1, and when neither key moves it the method returns
		// without a sound or a rebuild.
		if (Input.IsActionJustPressed(Main.keys[0]) && selected > 0) {
			selected--;
		} else if (Input.IsActionJustPressed(Main.keys[1]) && selected < max - 1) {
			selected++;
		} else return;
		Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
		UpdateSelected();
	}
	void UpdateSelected() {
		// builder fills the separate chapterNames label, and descriptor fills this label's own
		// Text.
		StringBuilder builder = new("[center]"), descriptor = new();
		for (int i = 0; i < max; i++) {
			bool isSelected = selected == i;
			if (i < chapterIcons.Length) {
				// Chapter i counts as unlocked while i is below the unlocked count; for example,
				// unlocked = 2 shows chapters 0 and 1.
				if (i < Settings.file.unlocked) {
					if (isSelected) {
						builder.Append($"[color=yellow]{Texts.common[130 + i]}[/color]\n");
						chapterIcons[i].Modulate = Main.colorYellow;
					} else {
						builder.Append($"{Texts.common[130 + i]}\n");
						chapterIcons[i].Modulate = Main.colorWhite;
					}
					chapterIcons[i].Texture = chIcons[i + 1];
				} else {
					builder.Append("[color=gray]--[/color]\n");
					chapterIcons[i].Texture = chIcons[0];
					chapterIcons[i].Modulate = Main.colorWhite;
				}
				if (isSelected) {
					// The "@" in Texts.common[135] is replaced by the 1-based chapter number, and
					// this line is written whether or not the chapter is unlocked.
					descriptor.Append($"[color=yellow]{Texts.common[135].Replace("@", (i + 1).ToString())}[/color]\n");
				} else {
					descriptor.Append($"{Texts.common[135].Replace("@", (i + 1).ToString())}\n");
				}
			} else {
				if (isSelected) {
					// The leading newline leaves a blank line before the final row's text.
					descriptor.Append($"\n[color=yellow]{Texts.common[136]}[/color]");
				} else {
					descriptor.Append($"\n{Texts.common[136]}");
				}
			}
		}
		// The final row has no icon, so the cursor uses the fixed returnPos height there; chapter
		// rows align to their icon's Y.
		cursor.Position = new Vector2(returnPos.X, selected == max - 1 ? returnPos.Y : chapterIcons[selected].Position.Y);
		chapterNames.Text = builder.ToString();
		Text = descriptor.ToString();
	}
	/// <summary>
	/// Thresholds stack: index 3 applies the index 1, 2 and 3 blocks in order, ending with day 3,
	/// level 4 and 350 + 70 = 420 dollars. Index 0 only snapshots party stats.
	/// </summary>
	public static void SetFlags(in int selected) {
		SaveFile.current.partyData = Party.GetPartyStats();
		if (selected >= 1) {
			SaveFile.AddFlag(SaveFile.Flags.SchoolFountainSealed);
			SaveFile.AddFlag(SaveFile.Flags.AfterDinnerDay1);
			SaveFile.AddFlag(SaveFile.Flags.BearingCaught);
			SaveFile.AddFlag(SaveFile.Flags.GaveLetterMartlet);
			SaveFile.AddFlag(SaveFile.Flags.GizmoTalkD1);
			SaveFile.AddFlag(SaveFile.Flags.StartFromD2);
			SaveFile.AddFlag(SaveFile.Flags.KanakoGateEvent);
			SaveFile.AddFlag(SaveFile.Flags.KanakoGateNote);
			SaveFile.AddFlag(SaveFile.Flags.MartletHouseCheckD1);
			SaveFile.AddFlag(SaveFile.Flags.WardenExposited);
			SaveFile.AddFlag(SaveFile.Flags.IntroEvent);
			SaveFile.AddFlag(SaveFile.Flags.KanakoDiscussDay1);
			SaveFile.AddFlag(SaveFile.Flags.FirstKetsuShopEvent);
			SaveFile.AddFlag(SaveFile.Flags.WardenTalkEndDay1);
			SaveFile.AddFlag(SaveFile.Flags.FreedFromJail);
			SaveFile.AddFlag(SaveFile.Flags.ApprehendTutorial);
			SaveFile.AddFlag(SaveFile.Flags.BoughtGoldBell);
			SaveFile.current.dwKey.Add(Items.IDs.WantedPoster);
			SaveFile.current.dwKey.Add(Items.IDs.Lasso);
			SaveFile.current.dwItems.Add(Items.IDs.BrickCandy);
			SaveFile.current.dwItems.Add(Items.IDs.RBJerky);
			SaveFile.current.dwItems.Add(Items.IDs.TensionBit);
			SaveFile.current.lwItems.Add(Items.IDs.BallOfJunk);
			SaveFile.current.room = Room.IDs.MartletHouse;
			SaveFile.current.activeParty = [0];
			SaveFile.current.values[SaveFile.currentDay] = 1;
			SaveFile.current.lv = 2;
			SaveFile.current.position = new Vector2(790, -420);
			Party.party[0].AddBonus(true, 5, 10, 5);
			Party.party[1].AddBonus(true, 5, 10, 5);
			SaveFile.current.dollars = 350;
			Party.party[0].EQUIP[0] = 13;
			Party.party[0].EQUIP[1] = 7;
			Party.party[0].EQUIP[2] = 25;
			Party.party[1].EQUIP[0] = 14;
			Party.party[1].EQUIP[1] = 7;
			Party.party[1].EQUIP[2] = 19;
			// The alternate start sets these counters instead of kanakoCounter, which keeps its
			// existing value until the index 2 block adds 2.
			if (MainMenu.altStart) {
				SaveFile.AddFlag(SaveFile.Flags.KanaViolentCh1);
				SaveFile.current.values[SaveFile.kanakoAngry] = 9;
				SaveFile.current.values[SaveFile.kanakoViolentBattles] = 10;
				SaveFile.current.values[SaveFile.defeatedTotal] = 15;
			} else SaveFile.current.values[SaveFile.kanakoCounter] = 3;
		}
		if (selected >= 2) {
			SaveFile.AddFlag(SaveFile.Flags.ChujinFountainSealed);
			SaveFile.AddFlag(SaveFile.Flags.KanakoEventDay2);
			SaveFile.AddFlag(SaveFile.Flags.JuneRecessDay2);
			SaveFile.AddFlag(SaveFile.Flags.SchoolRecessDay2);
			SaveFile.AddFlag(SaveFile.Flags.WardenTalkDay2);
			SaveFile.AddFlag(SaveFile.Flags.SadieEventDay2);
			SaveFile.AddFlag(SaveFile.Flags.SadieEventDay2_2);
			SaveFile.AddFlag(SaveFile.Flags.AfterDinnerDay2);
			SaveFile.AddFlag(SaveFile.Flags.LateDay2);
			SaveFile.AddFlag(SaveFile.Flags.MelodyEventDay2Night);
			SaveFile.AddFlag(SaveFile.Flags.Day2KanakoDiscussion);
			SaveFile.current.values[SaveFile.currentDay] = 2;
			SaveFile.current.values[SaveFile.gameProgress] = 300;
			// Adds to the value set in the index 1 block, so the normal start reaches 3 + 2 = 5.
			SaveFile.current.values[SaveFile.kanakoCounter] += 2;
			SaveFile.current.dollars += 70;
			SaveFile.current.lv = 3;
			SaveFile.current.dwItems.Add(Items.IDs.RoboCoffee);
			Party.party[0].AddBonus(true, 5, 10, 5);
			Party.party[1].AddBonus(true, 5, 10, 5);
			Party.party[2].AddBonus(true, 5, 10, 5);
			Party.party[0].EQUIP[0] = 29;
			Party.party[0].EQUIP[1] = 28;
			Party.party[0].EQUIP[2] = 25;
			Party.party[1].EQUIP[0] = 38;
			Party.party[1].EQUIP[1] = 72;
			Party.party[1].EQUIP[2] = 19;
			Party.party[2].EQUIP[0] = 30;
			Party.party[2].EQUIP[1] = 28;
			Party.party[2].EQUIP[2] = 31;
		}
		if (selected >= 3) {
			SaveFile.current.values[SaveFile.currentDay] = 3;
			SaveFile.current.lv = 4;
		}
		if (selected >= 4) {
			SaveFile.current.values[SaveFile.currentDay] = 4;
			SaveFile.current.lv = 5;
		}
		// Taken again after the bonus and equipment changes above, so the saved party data
		// includes them.
		SaveFile.current.partyData = Party.GetPartyStats();
	}
}
