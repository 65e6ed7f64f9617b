/*
 * Shows one battler's compact panel: their name, an HP bar of eight image segments, the UTHP
 * numbers, and an icon for the chosen action. Update rebuilds all of this from linked and stores
 * the party tint in color. Flash pulses that stored tint toward white, so Update must run before
 * it.
 */
using Godot;
using System.Text;

public partial class PartyHUDUT : Control
{
	[Export] RichTextLabel text;
	[Export] public int id;
	[Export] private Sprite2D sprite;
	[Export] private Sprite2D actionIcon;

	public Battlers linked;
	const int barSegments = 8;
	/// <summary>
	/// Update indexes this array directly with selectedAction[0], so an entry's position is its
	/// command number.
	/// </summary>
	private readonly Texture2D[] icons = [
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Atk.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/ACT.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Item.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Defend.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Mercy.tres"),
		GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ActIcons/Spell.tres")
	];
	Color color;
	public void Flash()
	{
		// The absolute sine gives a blend from 0 to 1, so repeated calls pulse the tint.
		SelfModulate = color.Lerp(Main.colorWhite, Mathf.Abs(Common.SinOverTime(0.35f, 0f)));
	}
	public void Update()
	{
		if (linked.selectedAction == null || linked.selectedAction.Length == 0 || linked.selectedAction[0] == -1)
		{
			actionIcon.Visible = false;
		}
		else
		{
			// Command 1 whose second entry is 106 shows icons[4] instead of icons[1].
			if (linked.selectedAction[0] == 1 && linked.selectedAction[1] == 106)
			{
				actionIcon.Texture = icons[4];
			}
			else
			{
				actionIcon.Texture = icons[linked.selectedAction[0]];
			}
			actionIcon.Visible = true;
		}
		StringBuilder sb = new StringBuilder();
		sb.Append(linked.name + "\n" + Texts.common[110]+" ");
		// With UTHP 7 of 20 this gives 2.8, so three segments draw yellow; a partly filled segment
		// rounds up.
		float filledSegments = (float)linked.UTHP / (float)linked.MAXUTHP * barSegments;
		for (int i = 0; i < barSegments; i++)
		{
			if (i < filledSegments)
				sb.Append("[img color=yellow]res://Sprites/Menus/Menu Sprites/HPBar3.tres[/img]");
			else
				sb.Append("[img color=red]res://Sprites/Menus/Menu Sprites/HPBar3.tres[/img]");

		}
		sb.Append(" " + linked.UTHP.ToString() + "/" + linked.MAXUTHP.ToString());
		text.Text = sb.ToString();
		// The tint is read back into color for Flash.
		SelfModulate = Main.instance.partyColors[linked.internalID];
		color = SelfModulate;
	}
}
