/*
 * Declares the battle scene's Godot signals, the enums for turn states, menu choices, scripted
 * battles and outcomes, and StartStats, which bundles the values that set up one battle.
 */
using Godot;
using static Audio;

public partial class BattleDR : Node2D
{
	#region Battle Stuff

	/// <summary>
	/// Godot's C# source generator turns each delegate ending in EventHandler into a signal without
	/// that suffix, so this one becomes PlayerTurnEnd for emitting and connecting.
	/// </summary>
	[Signal] public delegate void PlayerTurnEndEventHandler();
	[Signal] public delegate void PlayerHurtSignalEventHandler();
	[Signal] public delegate void EnemyTurnEndEventHandler();

	[Signal] public delegate void BattleHasEndedEventHandler();
	[Signal] public delegate void BattleStartedEventHandler();
	[Signal] public delegate void ActionHasEndedSignalEventHandler();

	public enum State
	{
		Override,
		Next,
		PlayerTurn,
		SelectSkill,
		SelectItem,
		SelectTarget,
		DoSpells,
		DoAttack,
		DoEnemy,
		EndTurn,
		SelectAct,
		SelectBonus,
		SelectBullet
	}

	public enum Selected
	{
		Attack,
		Magic,
		Act,
		Item,
		Defend,
		Spare
	}

	/// <summary>
	/// Which command the focused enemy answers to: Spare once it can be spared, otherwise Fight.
	/// </summary>
	public enum Command
	{
		Fight,
		Spare
	}

	public enum EventBattle
	{
		None,
		WardenTutorial,
		Honvich1,
		BunBun,
		Toster
	}
	
	public enum EndState
	{
		None,
		Special,
		Spared,
		Executed,
		Apprehended,
		Defeated,
		BattleMemory
	}

	/// <summary>
	/// A struct, so assigning it copies the fields, yet the hp, items and enemies arrays stay
	/// shared between copies.
	/// </summary>
	public struct StartStats
	{
		public int[] hp;
		public int money;
		public Items.IDs[] items;
		public AudioBlock audioBlock;
		public Entity.IDs[] enemies;
		public bool bg;
		public bool special;
		public int mes;
		public Color roomMod;
		public Vector2 startOffset;
		public EventBattle isEvent;
		public PackedScene customBG;
	}

    #endregion
}
