/// <summary>
/// Marks a node whose methods are story events, started by name through Room.DoEvent or a scene signal.
/// </summary>
public interface IEvent
{
}
