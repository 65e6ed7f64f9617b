/// <summary>
/// Implementers respond to a single parameterless Interact call from the player.
/// </summary>
public interface Interacteable
{
    void Interact();
}
