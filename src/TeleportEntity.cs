using Godot;

public partial class TeleportEntity : Node
{
}
