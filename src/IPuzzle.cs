/// <summary>
/// Marks a puzzle, whose only shared member is a settable active flag.
/// </summary>
public interface IPuzzle { bool active{get;set;}}
