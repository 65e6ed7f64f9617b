/*
 * Drives one party member's status panel, which has a wide layout (big) and a narrow one (small).
 * Update binds the panel to the member in active slot id, writes itself back into linked.hud, and
 * fills the name, HP text and bars. It then either fixes the wide layout or calls UpdatePos.
 * During battle, _Process repositions the panel every frame: the current actor's panel turns wide
 * and the others narrow. Each panel above id zero is placed right after the previous entry in
 * DWMenu.instance.partyHUDs, so panels must be positioned in id order.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class PartyHUD : NinePatchRect
{
	[Export] int id;
	[Export] public RichTextLabel name;
	[Export] public RichTextLabel hp;
	[Export] public RichTextLabel diag;
	[Export] public RichTextLabel smallHP;
	[Export] public Sprite2D hpBar;
	[Export] public Sprite2D icon;
	[Export] public Sprite2D smallHpBar;
	[Export] public Node2D battleStuff;
	[Export] public Node2D big;
	[Export] public Node2D small;

	[Export] private Sprite2D[] battleButtons;
	Battlers linked;
	/// <summary>
	/// SetIcon indexes this with selectedAction[0], so a command value missing from the map would
	/// throw KeyNotFoundException.
	/// </summary>
	static readonly Dictionary<BattleDR.Selected, Texture2D> selectionIcons = new() { { BattleDR.Selected.Attack, GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Atk.tres") }, { BattleDR.Selected.Act, GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/ACT.tres") }, { BattleDR.Selected.Item, GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Item.tres") }, { BattleDR.Selected.Spare, GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Mercy.tres") }, { BattleDR.Selected.Defend, GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Defend.tres") }, { BattleDR.Selected.Magic, GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Spell.tres") } };
	public static readonly int[][] pPos = [
		[110, 0, 0, 0, 0, 0],
		[35, 179, 0, 0, 0, 0],
		[1, 110, 219, 0, 0, 0]
	];
	static readonly Texture2D[] actButtons = [
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/DWAct.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/DWMagic.tres")
	];
	const int sizeBig = 103;
	const int sizeSmall = 54;
	/// <summary>
	/// Indexed by party count minus one, and used only when there are at least four members; four
	/// members put the first panel at x 18, five at 24, six at 1.
	/// </summary>
	static readonly int[] smallOffsets = [0, 0, 0, 18, 24, 1];
	public float mesTime;

	public override void _Ready()
	{
		big.Visible = true;
		small.Visible = false;
	}
	/// <summary>
	/// Links the panel to the member in active slot id and shows their name, HP and icon.
	/// Party.UpdateHUD calls it for every panel.
	/// </summary>
	public void Update()
	{
		// A slot with no member returns before linking, so linked keeps whatever it held before.
		if (id >= SaveFile.current.activeParty.Count)
			return;
		linked = Party.party[SaveFile.current.activeParty[id]];
		linked.hud = this;
		name.Text = linked.name;
		hp.Text = linked.HP + "/" + linked.MAXHP;
		smallHP.Text = linked.HP.ToString();
		// A downed member's negative HP shows as an empty bar.
		var fill = new Vector2(Mathf.Clamp(linked.HPPercent(), 0, 1), 1);
		hpBar.Scale = fill;
		smallHpBar.Scale = fill;
		SetIcon();
		// Out of battle UpdateHUD places a party of up to three at pPos, on the wide panels.
		if (BattleDR.current == null && SaveFile.current.activeParty.Count <= 3)
		{
			big.Visible = true;
			small.Visible = false;
			Size = new Vector2(sizeBig, Size.Y);
		}
		else
			UpdatePos();
	}
	public override void _Process(double delta)
	{
		// Blurbs from the menus stay up for mesTime.
		if (mesTime > 0 && (mesTime -= Main.deltaTime) <= 0)
			diag.Text = "";
		// Runs every frame so panel widths follow changes of currentActor.
		if (Visible && BattleDR.current != null)
			UpdatePos();
	}
	public void SetIcon()
	{

		if (BattleDR.current != null)
		{
			// A null selectedAction makes the lifted comparison false, so a member with no chosen
			// action shows their portrait.
			if (linked.selectedAction?[0] > -1)
			{
				switch ((BattleDR.Selected)linked.selectedAction?[0])
				{
					case BattleDR.Selected.Act:
						// An Act whose third entry is 12 shows the Spare icon instead of the Act
						// icon.
						if (linked.selectedAction[2] == 12)
						{
							icon.Texture = selectionIcons[BattleDR.Selected.Spare];

						}
						else
						{
							icon.Texture = selectionIcons[(BattleDR.Selected)linked.selectedAction[0]];
						}
						break;
					case BattleDR.Selected.Magic:
						// Magic entries with one of these four ids show the Act icon; any other
						// spell shows the Spell icon.
						switch ((Acts.IDs)linked.selectedAction[2])
						{
							case Acts.IDs.KAction:
							case Acts.IDs.AAction:
							case Acts.IDs.JAction:
							case Acts.IDs.GAction:
								icon.Texture = selectionIcons[BattleDR.Selected.Act];
								break;
							default:
								icon.Texture = selectionIcons[(BattleDR.Selected)linked.selectedAction[0]];
								break;
						}
						break;
					default:
						icon.Texture = selectionIcons[(BattleDR.Selected)linked.selectedAction[0]];
						break;
				}
				// Command icons take the member's party colour, while the portrait branches reset
				// the tint to white.
				icon.Modulate = Main.instance.partyColors[SaveFile.current.activeParty[id]];

			}
			else
			{
				icon.Texture = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/" + linked.id.ToString() + "Icon.tres");
				icon.Modulate = Main.colorWhite;
			}
		}
		else
		{
			icon.Texture = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/" + linked.id.ToString() + "Icon.tres");
			icon.Modulate = Main.colorWhite;
		}
	}
	void UpdatePos()
	{
		// Outside battle the null-conditional makes this false, so a party of more than three gets
		// all narrow panels.
		if (BattleDR.current?.currentActor == id)
		{
			if (!big.Visible)
			{
				big.Visible = true;
			}
			if (small.Visible)
			{
				small.Visible = false;
			}
			Size = new Vector2(sizeBig, Size.Y);
		}
		else
		{
			if (big.Visible)
			{
				big.Visible = false;
			}
			if (!small.Visible)
			{
				small.Visible = true;
			}
			Size = new Vector2(sizeSmall, Size.Y);
		}
		// Reads the previous panel's width and x, so the result is only current if that panel was
		// positioned first.
		if (id > 0)
		{
			Position = new Vector2(GetPreviousSize(), Position.Y);
		}
		else
		{
			if (SaveFile.current.activeParty.Count >= 4)
			{
				// The first panel takes its smallOffsets shift only out of battle or while an
				// action plays; otherwise it sits at x 1.
				if (BattleDR.current == null || BattleDR.DoingAction())
				{
					Position = new Vector2(smallOffsets[SaveFile.current.activeParty.Count - 1], Position.Y);
					return;
				}
			}
			Position = new Vector2(1, Position.Y);
		}
	}
	float GetPreviousSize()
	{
		// Example with four members out of battle and narrow panels: panel 0 sits at 18, panel 1
		// at 18+54+18 = 90, and panel 2 at 90+54+18+1 = 163.
		float offset = DWMenu.instance.partyHUDs[id-1].big.Visible ? sizeBig : sizeSmall;
		if (SaveFile.current.activeParty.Count == 4)
		{
			offset += BattleDR.current == null || BattleDR.DoingAction() ? 18 : 16;
			if (id >= 2)
				offset += 1;
		}
		// Six members shrink each step by one, and five get no adjustment.
		if (SaveFile.current.activeParty.Count == 6)
		{
			offset -= 1;
		}
		return DWMenu.instance.partyHUDs[id - 1].Position.X + offset;
	}
	public void UpdateOpt(int selected)
	{
		// i is both the button index and the command number checked against blockedCommands.
		// Blocked buttons show gray when highlighted and dark otherwise.
		for (int i = 0; i < battleButtons.Length; i++)
		{
			if (BattleDR.current?.blockedCommands?.Contains(i) == true)
				battleButtons[i].SelfModulate = selected == i ? Main.colorGray : Main.colorDark;
			else
				battleButtons[i].SelfModulate = DWMenu.instance.buttonColors[selected == i ? 1 : 2];
		}
	}

}
