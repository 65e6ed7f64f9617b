/*
 * Fills its text from Texts.common at menuTxtId on entering the tree.
 */
using Godot;

public partial class LocalText : RichTextLabel
{
    [Export] int menuTxtId;

    public override void _EnterTree()
    {
        Text = Texts.common[menuTxtId];
    }
}
