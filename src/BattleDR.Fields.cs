using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class BattleDR : Node2D
{
	public List<Battlers> allBattlers = new();
	public List<Battlers> enemies = new();
	public List<Battlers> party = new();
	public List<Coroutine> fleeing = new();
	public int forceMes = -1;
	/// <summary>
	/// -1 means no override is set.
	/// </summary>
	public int overrideMes = -1;
	public int focusAtk = -1;
	public List<int> lastActor = new();
	public List<int> lastTP = new();
	public List<int> lastBoard = new();
	private List<Items.IDs> consumeItems = new();
	public List<SoulBullet> shots = new();
	public Color bgColor = Main.colorWhite;
	public List<int[]> noHitMercy = new();
	public HashSet<StringName> tempFlags = new();
	public List<Node> toDelete = new();
	public List<Entity.IDs> extraEnemies = new();
	Dictionary<int, Party.IDs[]> actExtra = new();
	/// <summary>
	/// Each pair starts with its own index, 0 to 5, followed by a zero.
	/// </summary>
	public int[][] resultAmts = [[0, 0], [1, 0], [2, 0], [3, 0], [4, 0], [5, 0]];
	public float speedMult = 1;
	HashSet<Node> grazing = new();
	public List<Vector2> soulPos = new();
	private List<State> extended = new() { State.SelectSkill, State.SelectAct, State.SelectItem };
	/// <summary>
	/// Being static, these streams load once for the type and are shared by every battle.
	/// </summary>
	private static readonly AudioStream defaultBTheme = GD.Load<AudioStream>("res://Audio/Music/rudebusteryellow.ogg");
	private static readonly AudioStream defaultKTheme = GD.Load<AudioStream>("res://Audio/Music/rudebusteryellow K version.ogg");
	private static readonly AudioStream hurtSound = GD.Load<AudioStream>("res://Audio/Sounds/snd_hurt1.wav");
	private static readonly AudioStream dodgeSound = GD.Load<AudioStream>("res://Audio/Sounds/snd_swing.wav");
	private static readonly AudioStream parrySound = GD.Load<AudioStream>("res://Audio/Sounds/snd_justice_effect.wav");
	public static readonly StringName hurtMercyFlag = "HurtMercy";
	public static readonly StringName stunned = "Stun";
	public static readonly StringName darkTag = "Dark";
	public static readonly StringName weakFireTag = "WeakFire";
	public static readonly StringName elecTag = "Elec";
	public static readonly StringName hotGimmick = "Hothead";
	public static readonly StringName pierceTag = "Pierce";
	public static readonly StringName endureTag = "Endure";
	public static readonly StringName fireTag = "Fire";
	public static readonly StringName overheatTag = "Overheat";
	public static readonly StringName spikyTag = "Spiky";

	/// <summary>
	/// Row i holds i+1 offsets, one per fighter, so the five rows cover parties of one to five.
	/// </summary>
	public static readonly Vector2[][] partyPos =
	[
	[new(-100, 0)],
	[new(-86, -34), new(-103, 18)],
	[new(-97, -68), new(-86, -24), new(-103, 18)],
	[new(-97, -68), new(-74, -37), new(-101, -13), new(-83, 15)],
	[new(-99, -76), new(-71, -47), new(-108, -27), new(-73, -5), new(-103, 18)],
	];
	public static readonly PackedScene blurbPrefab = GD.Load<PackedScene>("res://Objects/UI/Bubble.tscn");
	private static readonly List<StringName> enAnim = new()
	{ "Idle", "Happy", "Sad", "Weak", "BattleIdle" };
	private static readonly PackedScene soulBullet = GD.Load<PackedScene>("res://Objects/Bullets/SoulBullet.tscn");
	private List<Acts.IDs> possibleActs = new();
	public int focusedEnemy => focusAtk;
	/// <summary>
	/// Spare takes precedence whenever spareAble or specialWarning is set.
	/// </summary>
	public Command focusPhase => (spareAble || specialWarning) ? Command.Spare : Command.Fight;
	public bool isPartyTurn => state is State.SelectAct or State.SelectBonus
	or State.SelectSkill or State.SelectItem or State.SelectBullet;
	/// <summary>
	/// Each party member's choice this turn: its own index and the index it targets, -1 before it
	/// has chosen.
	/// </summary>
	public (int performer, int target)[] actions => party.Select((x, i) => (i, x.selectedAction?.Length > 1 ? x.selectedAction[1] : -1)).ToArray();
	/// <summary>
	/// Set while the bullet board is fully open and its timer runs.
	/// </summary>
	public bool allowAttack;
	/// <summary>
	/// How far patterns have slid the bullet board's box from where it opened.
	/// </summary>
	public BoardOffset elementsCurrent = new();
	/// <summary>
	/// state 0 holds the soul still on the board; any other value lets it move.
	/// </summary>
	public SoulControl soulController = new();

	public class BoardOffset
	{
		public Vector2 position;
		Coroutine move;

		/// <summary>
		/// Slides the box, and position with it, to the target offset over the given seconds, then
		/// calls onEnd if one is given.
		/// </summary>
		public void SetPositionTransition(Vector2 target, float seconds, Action onEnd)
		{
			Coroutine.Stop(move, true);
			move = Coroutine.Start(Slide(target, seconds * 60));
			move.onEnd += onEnd;
		}
		IEnumerator Slide(Vector2 target, float time)
		{
			Vector2 start = position;
			for (float i = 0; i < time; i += Main.deltaTime)
			{
				MoveTo(start.Lerp(target, Mathf.SmoothStep(0, 1, i / time)));
				yield return null;
			}
			// It lands exactly on target, which patterns compare against.
			MoveTo(target);
		}
		void MoveTo(Vector2 next)
		{
			DWMenu.instance.bulletBoard.Position += next - position;
			position = next;
		}
	}
	public class SoulControl
	{
		public int state = 1;
	}
	public int currentEnemy
	{
		// An override above -1 always wins; otherwise the current action's target is used on the
		// first choice or when its performer index is above 3, else lastMes.
		get => overrideMes > -1 ? overrideMes : ((firstMes || actions[currentActor].performer > 3) ?
																								 actions[currentActor].target : lastMes);
		set
		{
			// Storing a negative value clears the override, because the getter only honours values
			// above -1. The previous lastMes is kept in forceMes.
			overrideMes = value;
			forceMes = lastMes;
		}
	}
}
