/*
 * Editor-registered Godot resource exposing a save-file flag and an integer.
 */
using Godot;

[GlobalClass]
public partial class TalkTopics : Resource
{
    [Export] public SaveFile.Flags replaceFlag = SaveFile.Flags.None;
    [Export] public int replaceWithOnFlag;
}
