using Godot;
using System.Collections;
using System.Collections.Generic;

// SKELETON: member declarations only, so that the callers compile; the light-world battle helper
// (issue 11) fills every body.
public partial class BattleUT : Node2D
{
	public static BattleUT current;
	public enum State { ACTING }
	public State state;
	public Coroutine busy;
	public RichTextLabel mainText;
	public List<Battlers> party = [];
	public Node2D soul;
	public int option;
	public int turns;

	public void ClearText() { }
	public void MissAttack(Battlers target) { }
	public void SetText(string text, string speaker, bool a, bool b) { }
	public IEnumerator EndBattle(BattleDR.EndState end) { yield break; }
	public IEnumerator WaitText(string text, string speaker, bool b) { yield break; }
	public void ReturnToMain() { }
	public void UpdateSelectedButton() { }
}
