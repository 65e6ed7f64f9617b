/*
 * Runs the item box screen, which moves entries between the carried list (index 0, 12 slots) and
 * storage (index 1, 48 slots) of the current save. _EnterTree blocks player input and builds both
 * lists. _Process reads keys and calls Scroll or MoveItem; these update option and listLow, and
 * UpdateCursor then redraws the cursor and bars. Every move rebuilds the names from the save
 * lists, which are edited in place.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class StorageMenu : Control
{
	[Export] private RichTextLabel listStore, listItem, spaceItem, spaceStore, help;
	[Export] private ScrollBar[] bars;
	[Export] private Node2D soul;
	/// <summary>
	/// Per list, the index of the bottom visible row; the window shows listLow-5 through listLow,
	/// so a start of 5 puts row 0 at the top.
	/// </summary>
	private int[] listLow = {5,5};
	private int[] option = new int[2];
	private int selectedList;
	/// <summary>
	/// Counts, in Main.deltaTime units, how long a scroll key has been held; zero means a fresh
	/// press.
	/// </summary>
	private float holdTime;
	private string[][] names = new string[2][];
	private float holdDelay = defaultDelay;
	private const int maxList = 6;
	private const int defaultDelay = 7;
	private const int holdFor = 30;
	/// <summary>
	/// Holds the save's own list objects, so Add and RemoveAt here change the save data directly.
	/// </summary>
	private List<Items.IDs>[] listRef = new List<Items.IDs>[2];
	private const string blankSlot = "----------";
	private const float listLine = 17;
	private bool started;
	public override void _EnterTree()
	{
		Player.instance.canInput = false;
		for (int i = 0; i < 2; i++)
		{
			// These maximums match the 12 and 48 slot capacities that UpdateLists builds.
			bars[i].max = i == 0 ? 12 : 48;
		}
		help.Text = "[center]" + TextSystem.SetButtonString(Texts.common[120]);
		GetNode<RichTextLabel>("Header1").Text = "[center]" + Texts.common[118];
		GetNode<RichTextLabel>("Header2").Text = "[center]" + Texts.common[119];
		UpdateLists();
	}
	/// <summary>
	/// Left picks the storage list and right the carried items; confirm moves the item under the
	/// cursor to the other list and cancel closes the box.
	/// </summary>
	public override void _Process(double delta)
	{
		// The press that opened the box is not read here.
		if (!started)
		{
			started = true;
			return;
		}
		if (Input.IsActionJustPressed(Main.keys[5]))
		{
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			Player.instance.canInput = true;
			QueueFree();
			return;
		}
		if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
		{
			MoveItem();
			return;
		}
		if (Input.IsActionJustPressed(Main.keys[2]) || Input.IsActionJustPressed(Main.keys[3]))
		{
			selectedList = Input.IsActionJustPressed(Main.keys[2]) ? 1 : 0;
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			UpdateCursor();
			return;
		}
		int dir = Input.IsActionPressed(Main.keys[0]) ? -1 : Input.IsActionPressed(Main.keys[1]) ? 1 : 0;
		if (dir == 0)
		{
			holdTime = 0;
			return;
		}
		// A held key repeats after holdFor, then every holdDelay.
		if (holdTime == 0 || (holdTime >= holdFor && (holdDelay -= Main.deltaTime) <= 0))
		{
			holdDelay = defaultDelay;
			Scroll(dir);
		}
		holdTime += Main.deltaTime;
	}
	private void Scroll(int dir)
	{
		int next = option[selectedList] + dir;
		if (next < 0 || next >= names[selectedList].Length)
		{
			return;
		}
		option[selectedList] = next;
		// The window of maxList rows follows the cursor.
		if (next > listLow[selectedList])
		{
			// Example: with listLow 5, moving to row 6 makes listLow 6, which shows rows 1 to 6.
			listLow[selectedList] = next;
		}
		else if (next < listLow[selectedList] - maxList + 1)
		{
			listLow[selectedList] = next + maxList - 1;
		}
		Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
		UpdateCursor();
	}
	private void MoveItem()
	{
		int to = 1 - selectedList;
		// An empty slot, or no room on the other side, refuses the move.
		if (option[selectedList] >= listRef[selectedList].Count || listRef[to].Count >= names[to].Length)
		{
			Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
			return;
		}
		// The item goes after the other list's last entry; the cursor index stays put and may now
		// rest on a blank slot.
		listRef[to].Add(listRef[selectedList][option[selectedList]]);
		listRef[selectedList].RemoveAt(option[selectedList]);
		Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
		UpdateLists();
	}
	private void UpdateCursor()
	{
		// The row is option - listLow + 5, so 0 is the top of the window; option 6 with listLow 6
		// gives y = 44 + 17*5 = 129.
		soul.Position = new Vector2(selectedList == 0 ? 151 : 15, 44 + listLine * (option[selectedList] - listLow[selectedList] + maxList - 1));
		for (int i = 0; i < 2; i++)
		{
			DWMenu.UpdateEquipListCurrent(ref listLow[i], i == 0 ? listItem : listStore, ref names[i], maxList);
			bars[i].current = option[i];
			bars[i].Update();
		}
	}
	private void UpdateLists()
	{
		for (int j = 0; j < 2; j++)
		{
			// Capacities are fixed, and slots past the list's end show blankSlot.
			names[j] = new string[j == 0 ? 12 : 48];
			listRef[j] = j == 0 ? SaveFile.current.dwItems : SaveFile.current.storage;
			for (int i = 0; i < names[j].Length; i++)
			{
				if (i < listRef[j].Count)
				{
					names[j][i] = Texts.items[listRef[j][i]].name;
				}
				else
				{
					names[j][i] = blankSlot;
				}
			}
			// The free count fills the @ placeholder; for example, 9 carried items leave 3.
			var spaceText = Texts.common[44].Replace("@",(names[j].Length - listRef[j].Count).ToString());
			if (j == 0)
			{
				spaceItem.Text = spaceText;
			}
			else
			{
				spaceStore.Text = spaceText;
			}
		}
		UpdateCursor();
	}
}
