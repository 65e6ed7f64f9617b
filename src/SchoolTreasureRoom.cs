using Godot;

/// <summary>
/// The bear fort's treasure room. While its event is under way (started, set by the room's
/// scene), party talk there gives the event's own line.
/// </summary>
public partial class SchoolTreasureRoom : Node
{
	public static SchoolTreasureRoom instance;
	[Export] public bool started;

	public override void _EnterTree() => instance = this;

	public override void _ExitTree()
	{
		if (instance == this) instance = null;
	}
}
