using Godot;
using System.Collections.Generic;

// SKELETON: member declarations only, written so that the rest of the code compiles; the
// overworld helper (issue 6) fills every body and settles every name below.
public partial class Player : Node
{
	public static Player instance;
	public static Entity entity;
	public static Node2D soul;
	public static readonly StringName dwAnimTest = "DWIdle", dwAnimTest2 = "DWWalk";

	[Signal] public delegate void WasHurtEventHandler();

	public bool canInput;
	public List<Follower> followers = [];
	public Entity baseEntity, controlling, splitEntity, lastEntity;
	public MoveAhead bullet;
	public List<int> archive = [];
	public List<Vector2> pos = [];
	public Slide slide;
	public Node2D onPlatform;
	public DiagonalMove.DownDir diagonal;
	public Vector2 lastDelta;
	public float followDelay = 10;
	public float runTime;
	public float dangerZoneCD;
	public float inputCD;
	public float stepCD;
	public bool waitForMove, doRunAnim, allowSwitchWithBullet, lockMenu, splitParty;

	public static void SetUp(Entity e) { }
	public static void AssumeControl(Entity e, bool b = false, bool unSplit = false) { }
	public static bool IsPartySplit() => false;
	public static void SetActive(bool state, bool b) { }
	public static void UpdateLastDir() { }
	public static void UpdateSplitEntity() { }

	public void FollowerSetUp() { }
	public void PartyStop() { }
	public void DelayedPartyMoveSlide() { }
	public void DelayedColCheck() { }
	public void StopInput() { }
	public void AddFollowerStep(bool backwards) { }
	public void Damage(int amount, bool a, bool b) { }
	public void EndInteraction() { }
	public void ResetFollowStep() { }
	public void ResetWaterBullet() { }
	public void UpdateDangerOverlay() { }
}
