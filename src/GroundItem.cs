using Godot;

public partial class GroundItem : Node
{
}
