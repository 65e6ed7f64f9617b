using Godot;
using System;
using System.Collections.Generic;

public partial class StorageMenu : Control
{
	[Export] private RichTextLabel listStore, listItem, spaceItem, spaceStore, help;
	[Export] private ScrollBar[] bars;
	[Export] private Node2D soul;
	private int[] listLow = {5,5};
	private int[] option = new int[2];
	private int selectedList;
	private float holdTime;
	private string[][] names = new string[2][];
	private float holdDelay = 7;
	private const int maxList = 6;
	private const int defaultDelay = 7;
	private const int holdFor = 30;
	private List<Items.IDs>[] listRef = new List<Items.IDs>[2];
	private const string blankSlot = "----------";
	private const float listLine = 17;
	public override void _EnterTree()
	{
		Player.instance.canInput = false;
		for (int i = 0; i < 2; i++)
		{
			// Scroll ranges must match the slot counts built in UpdateLists: 12 carried, 48
			// stored.
			bars[i].max = i == 0 ? 12 : 48;
		}
		help.Text = "[center]" + TextSystem.SetButtonString(Texts.common[120]);
		GetNode<RichTextLabel>("Header1").Text = "[center]" + Texts.common[118];
		GetNode<RichTextLabel>("Header2").Text = "[center]" + Texts.common[119];
		UpdateLists();
	}
	private void UpdateCursor()
	{
		// Row is option minus listLow plus 5; with listLow at 5, option 0 sits at y 44, each later
		// row 17 lower.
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
			// Sized by capacity, not by item count; slots past Count show the blank text.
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
			// Free slots are capacity minus items held, e.g. 12 - 9 = 3 for the carried list.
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
		// Runs after both name arrays are filled, since the cursor redraw reads them.
		UpdateCursor();
	}
}
