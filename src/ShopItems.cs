/*
 * A Godot resource, editable in the inspector, holding an item id, an integer cost and two
 * save-file flags that default to None.
 */
using Godot;

[GlobalClass]
public partial class ShopItems : Resource{
	[Export] public Items.IDs id;
	[Export] public SaveFile.Flags soldFlag = SaveFile.Flags.None;
	[Export] public SaveFile.Flags needFlag = SaveFile.Flags.None;

	[Export] public int cost;
}
