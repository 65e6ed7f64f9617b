/// <summary>
/// The battle background's state as the fox's special attack reads it: while frozen, the attack
/// starts over instead of moving on to its last phase. Nothing in this code freezes it.
/// </summary>
public static class MainBG
{
	public static bool freeze;
}
