/*
 * Keeps the static roster of six battlers and drives the bodies that represent them in the
 * overworld. SetUp fills `party` with starting stats and snapshots it into `partyDefault`.
 * UpdateStats and StatPreview treat that snapshot as the base, adding bonus fields and equipment
 * on top of it. SaveFile.current.activeParty holds indices into `party` in marching order: slot 0
 * is the leader (Player.instance.baseEntity) and slot k is Player.instance.followers[k-1].
 * UpdateFollowerEntities writes that link into each battler's oEntity, and many methods call it
 * before they read oEntity. The other methods move, animate, place, spawn, remove, heal or show
 * this group, and some of them go through the split view that GetSplitParty returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;

public class Party
{
	/// <summary>
	/// Values 0 to 5 follow the order in which SetUp adds battlers, so (int)id is used directly as
	/// an index into `party` and as an activeParty entry. ALL and None are sentinels that index
	/// nothing.
	/// </summary>
	public enum IDs
	{
		ALL = -2,
		None = -1,
		Clover = 0,
		Kanako = 1,
		Axis = 2,
		June = 3,
		Steph = 4,
		Gizmo = 5
	}

	/// <summary>
	/// UpdateStats rebuilds ATK, DEF, MAXHP and MAGIC from these copies each time it runs. Any
	/// change to those party stats that is not held in a bonus field or in equipment is therefore
	/// overwritten.
	/// </summary>
	public static Battlers[] partyDefault;
	public static int LWHP = 20;
	public static int LWMHP = 20;
	public static int LWAtk = 5;
	public static int LWDef = 0;
	/// <summary>
	/// Indexed by internalID, which matches the Party.IDs value; SetUp clears it and fills it
	/// again.
	/// </summary>
	public static List<Battlers> party = new List<Battlers>();

	public const int max = 6;
	private static readonly Vector2[] checkDir = new Vector2[] { Vector2.Up, Vector2.Down, Vector2.Left, Vector2.Right };

	private static readonly System.Collections.Generic.Dictionary<SaveFile.Flags, Entity.IDs> followers = new System.Collections.Generic.Dictionary<SaveFile.Flags, Entity.IDs>
	{
		{ SaveFile.Flags.KanakoFollowing, Entity.IDs.Kanako },
		{ SaveFile.Flags.AxisFollowing, Entity.IDs.Axis },
		{ SaveFile.Flags.StephFollowing, Entity.IDs.Melody },
		{ SaveFile.Flags.JuneFollowing, Entity.IDs.June },
		{ SaveFile.Flags.GizmoFollowing, Entity.IDs.Gizmo }
	};

	/// <summary>
	/// Swapped onto a spawned or adopted entity, so the same node instance is turned into a
	/// Follower.
	/// </summary>
	private static readonly Script followerScript = GD.Load<Script>("res://src/Follower.cs");
	/// <summary>
	/// Must run before any method here that indexes `party` or `partyDefault`. The order of the Add
	/// calls fixes each battler's index, which matches its internalID and its Party.IDs value.
	/// </summary>
	public static void SetUp()
	{
		party.Clear();
		party.Add(new Battlers
		{
			HP = 70,
			MAXHP = 70,
			ATK = 60,
			DEF = 0,
			LV = 1,
			name = "COLE",
			id = Entity.IDs.Clover,
			internalID = 0,
			hitPart = "ShootHit",
			splitPart = "SplitPart1",
			atkPartOffset = new Vector2(16f, -16f),
			acts = new Array<Acts.IDs>
			{
				Acts.IDs.Check,
				Acts.IDs.Apprehend,
				Acts.IDs.NonLethalShot
			},
			EQUIP = new int[3] { 3, -1, -1 },
			weaponIcon = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/WeaponGun.tres"),
			UTHP = 20,
			MAXUTHP = 20
		});
		party.Add(new Battlers
		{
			HP = 80,
			MAXHP = 80,
			ATK = 65,
			DEF = 0,
			LV = 1,
			name = "KANAKO",
			id = Entity.IDs.Kanako,
			doMagicMenu = true,
			splitPart = "SplitPart2",
			internalID = 1,
			title = 1,
			MAGIC = 4,
			partyFlag = SaveFile.Flags.KanakoFollowing,
			atkPartOffset = new Vector2(32f, -16f),
			acts = new Array<Acts.IDs>
			{
				Acts.IDs.KAction,
				Acts.IDs.HealBell,
				Acts.IDs.ExecutionerBlow,
				Acts.IDs.ShieldBarrier,
				Acts.IDs.Foxfire,
				Acts.IDs.Homerun
			},
			EQUIP = new int[3] { 2, -1, -1 },
			weaponIcon = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/WeaponKanabo.tres"),
			UTHP = 30,
			MAXUTHP = 30
		});
		party.Add(new Battlers
		{
			name = "AXIS",
			id = Entity.IDs.Axis,
			internalID = 2,
			LV = 1,
			EQUIP = new int[3] { 24, -1, -1 },
			title = 2,
			HP = 120,
			MAXHP = 120,
			ATK = 50,
			DEF = 10,
			weaponIcon = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/WeaponGlove.tres"),
			atkPartOffset = new Vector2(26f, -20f),
			partyFlag = SaveFile.Flags.AxisFollowing,
			doMagicMenu = true,
			acts = new Array<Acts.IDs>
			{
				Acts.IDs.AAction,
				Acts.IDs.HeatWave,
				Acts.IDs.HealShower,
				Acts.IDs.AxisAtkUP,
				Acts.IDs.UnnerveGas,
				Acts.IDs.AxisSiren
			}
		});
		party.Add(new Battlers
		{
			name = "SADIE",
			id = Entity.IDs.June,
			doMagicMenu = true,
			internalID = 3,
			LV = 3,
			MAGIC = 7,
			EQUIP = new int[3] { -1, -1, -1 },
			title = 1,
			partyFlag = SaveFile.Flags.JuneFollowing,
			acts = new Array<Acts.IDs>
			{
				Acts.IDs.JAction,
				Acts.IDs.HealingSonata,
				Acts.IDs.StranglingThreads
			},
			UTHP = 20,
			MAXUTHP = 20
		});
		party.Add(new Battlers
		{
			name = "MELODY",
			id = Entity.IDs.Melody,
			LV = 1,
			internalID = 4,
			EQUIP = new int[3] { -1, -1, -1 },
			partyFlag = SaveFile.Flags.StephFollowing,
			acts = new Array<Acts.IDs>
			{
				Acts.IDs.JAction,
				Acts.IDs.Check,
				Acts.IDs.MelodyDance
			},
			UTHP = 20,
			MAXUTHP = 20
		});
		party.Add(new Battlers
		{
			name = "GIZMO",
			id = Entity.IDs.Gizmo,
			doMagicMenu = true,
			LV = 1,
			internalID = 5,
			EQUIP = new int[3] { -1, -1, -1 },
			partyFlag = SaveFile.Flags.GizmoFollowing,
			acts = new Array<Acts.IDs> { Acts.IDs.GAction },
			UTHP = 25,
			MAXUTHP = 25
		});
		// The snapshot is taken only after all six battlers are added. MAGIC is copied explicitly
		// after Duplicate, so the default keeps the starting magic (4 for KANAKO, 7 for SADIE)
		// that UpdateStats reads back.
		partyDefault = new Battlers[party.Count];
		for (int i = 0; i < party.Count; i++)
		{
			partyDefault[i] = (Battlers)party[i].Duplicate();
			partyDefault[i].MAGIC = party[i].MAGIC;
		}
	}

	/// <summary>
	/// Index i takes its name from Texts.common[28 + i], so slot 0 reads entry 28 and slot 4 reads
	/// entry 32. Slot 5 instead reads entry 145.
	/// </summary>
	public static void UpdateNames()
	{
		for (int i = 0; i < party.Count; i++)
		{
			if (i == 5)
			{
				party[i].name = Texts.common[145].ToUpper();
				continue;
			}
			party[i].name = Texts.common[28 + i].ToUpper();
		}
	}

	/// <summary>
	/// Null or freed entities are skipped. KANAKO and AXIS switch to their own animations through
	/// ChangeAnim, which passes `force`. Everyone else plays Hurt and is mirrored horizontally, and
	/// `force` has no effect on them.
	/// </summary>
	public static void ShockFace(bool force = true)
	{
		UpdateFollowerEntities();
		Entity[] splitParty = GetSplitParty();
		for (int j = 0; j < splitParty.Length; j++)
		{
			if (splitParty[j] != null && GodotObject.IsInstanceValid(splitParty[j]))
			{
				switch (splitParty[j].id)
				{
					case Entity.IDs.Kanako:
						splitParty[j].ChangeAnim(Entity.Animations.Surprise, force);
						break;
					case Entity.IDs.Axis:
						splitParty[j].ChangeAnim(Entity.Animations.Slide, force);
						break;
					default:
						splitParty[j].anim.Play("Hurt");
						splitParty[j].sprite.FlipH = true;
						break;
				}
			}
		}
	}

	/// <summary>
	/// The node's own position comes first, then each direct Node2D child in child order; children
	/// that are not Node2D are skipped. Entry 0 therefore suits the leader slot in MoveTo and
	/// SetPosition.
	/// </summary>
	public static Vector2[] GetPosFromNode(Node2D node)
	{
		List<Vector2> positions = new List<Vector2> { node.GlobalPosition };
		for (int i = 0; i < node.GetChildCount(); i++)
		{
			if (node.GetChild(i) is Node2D node2D)
			{
				positions.Add(node2D.GlobalPosition);
			}
		}
		return positions.ToArray();
	}

	/// <summary>
	/// Works on GetAllFollowers, which includes NPC followers, rather than the split view. Entity i
	/// walks to pos[i], and any entries past the shorter of the two arrays are ignored. `align`
	/// selects DoAutoAlign with alignDir; otherwise DoAutoMove is used. endDir None leaves the
	/// final facing unchanged.
	/// </summary>
	public static void MoveFollowersTo(Vector2[] pos, float spd = 1f, bool align = false, Entity.Direction endDir = Entity.Direction.None, Entity.AlignDir alignDir = Entity.AlignDir.Auto)
	{
		Entity[] members = GetAllFollowers();
		for (int i = 0; i < members.Length && i < pos.Length; i++)
		{
			if (align)
			{
				members[i].DoAutoAlign(in pos[i], spd, Entity.Animations.Walk, Entity.Animations.Idle, alignDir);
			}
			else
			{
				members[i].DoAutoMove(in pos[i], spd, Entity.Animations.Walk, Entity.Animations.Idle);
			}

			if (endDir != Entity.Direction.None)
			{
				members[i].moving.dirAtEnd = endDir;
			}
		}
	}

	/// <summary>
	/// The single target is wrapped in a one-element array, so only the first entity of the split
	/// party moves.
	/// </summary>
	public static void MoveTo(Vector2 pos, float spd = 1f) => MoveTo([pos], spd);

	/// <summary>
	/// This shorthand always aligns.
	/// </summary>
	public static void MoveTo(Vector2[] pos, float spd, Entity.Direction dir, Entity.AlignDir align) => MoveTo(pos, spd, true, dir, align);

	/// <summary>
	/// Same as MoveFollowersTo, but it goes through GetSplitParty. While the party is split, only
	/// the group under control moves.
	/// </summary>
	public static void MoveTo(Vector2[] pos, float spd = 1f, bool align = false, Entity.Direction endDir = Entity.Direction.None, Entity.AlignDir alignDir = Entity.AlignDir.Auto)
	{
		Entity[] splitParty = GetSplitParty();
		for (int i = 0; i < splitParty.Length && i < pos.Length; i++)
		{
			if (align)
			{
				splitParty[i].DoAutoAlign(in pos[i], spd, Entity.Animations.Walk, Entity.Animations.Idle, alignDir);
			}
			else
			{
				splitParty[i].DoAutoMove(in pos[i], spd, Entity.Animations.Walk, Entity.Animations.Idle);
			}

			if (endDir != Entity.Direction.None)
			{
				splitParty[i].moving.dirAtEnd = endDir;
			}
		}
	}

	/// <summary>
	/// Plays the named clip directly on every follower and on Player.entity, without changing their
	/// currentAnim.
	/// </summary>
	public static void UpdateAnim(string anim)
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].anim.Play(anim);
		}

		Player.entity.anim.Play(anim);
	}

	/// <summary>
	/// With `force`, every body first plays Entity.resetAnim. The call to UpdateAnim() then makes
	/// each one refresh its own animation.
	/// </summary>
	public static void UpdateAnim(bool force)
	{
		if (force)
		{
			for (int i = 0; i < Player.instance.followers.Count; i++)
			{
				Player.instance.followers[i].anim.Play(Entity.resetAnim);
			}

			Player.entity.anim.Play(Entity.resetAnim);
		}

		UpdateAnim();
	}

	/// <summary>
	/// Sets currentAnim on all bodies first, then refreshes them so the change shows at once.
	/// </summary>
	public static void UpdateAnim(Entity.Animations anim)
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].currentAnim = anim;
		}

		Player.entity.currentAnim = anim;
		UpdateAnim();
	}

	/// <summary>
	/// Uses the split view, unlike the UpdateAnim overloads, which always touch every follower and
	/// the leader.
	/// </summary>
	public static void PlayAnim(StringName anim)
	{
		Entity[] splitParty = GetSplitParty();
		foreach (Entity entity in splitParty)
		{
			entity.anim.Play(anim);
		}
	}

	public static void UpdateAnim()
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].UpdateAnim(true);
		}

		Player.entity.UpdateAnim(true);
	}

	/// <summary>
	/// Adds up the item iframes of each filled slot (value &gt; -1) for each active member. For
	/// example, two members who each equip one item worth 2 iframes give 4.
	/// </summary>
	public static int GetIframes()
	{
		int iframes = 0;
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				if (party[SaveFile.current.activeParty[i]].EQUIP[j] > -1)
				{
					iframes += Texts.items[(Items.IDs)party[SaveFile.current.activeParty[i]].EQUIP[j]].iframes;
				}
			}
		}

		return iframes;
	}

	/// <summary>
	/// A coroutine that runs one step per frame. Start points come from GetPositions (leader, then
	/// followers), while the bodies come from GetPartyEntities. `target` needs at least one entry
	/// per party entity, and entry i is paired with entity i.
	/// </summary>
	public static IEnumerator Arc(Vector2[] target, float time, float height = 15f)
	{
		UpdateFollowerEntities();
		Vector2[] startPos = GetPositions();
		Entity[] entities = GetPartyEntities();
		// The loop runs past `time`. progress is clamped to 1, so the remaining frames keep everyone on
		// the target.
		for (float t = 0f; t <= time + 1f; t += Main.deltaTime)
		{
			// For example, with time 2 and t 1, progress is 0.5; once t reaches 2 or more it stays
			// at 1.
			float progress = Mathf.Min(1f, t / time);
			for (int i = 0; i < entities.Length; i++)
			{
				entities[i].GlobalPosition = Common.Beizier(in startPos[i], in height, in target[i], in progress);
			}

			yield return null;
		}
	}

	/// <summary>
	/// Returns HP in activeParty order. SetPartyHP writes values back in that same order, so
	/// changing the party between the two calls puts the values on different members.
	/// </summary>
	public static int[] GetPartyHP()
	{
		List<int> hp = new List<int>();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			hp.Add(party[SaveFile.current.activeParty[i]].HP);
		}

		return hp.ToArray();
	}

	public static void SetPartyHP(int[] hp)
	{
		for (int i = 0; i < SaveFile.current.activeParty.Count && i < hp.Length; i++)
		{
			party[SaveFile.current.activeParty[i]].HP = hp[i];
		}
	}

	/// <summary>
	/// There are three cases. With no split entity, it returns GetPartyEntities. If the split
	/// entity is the one being controlled, it returns only that entity. Otherwise it returns every
	/// active member except the split entity.
	/// </summary>
	public static Entity[] GetSplitParty()
	{
		UpdateFollowerEntities();
		if (Player.instance.splitEntity == null)
		{
			return GetPartyEntities();
		}

		if (Player.entity == Player.instance.splitEntity)
		{
			return new Entity[1] { Player.instance.splitEntity };
		}

		List<Entity> members = new List<Entity>();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			if (party[SaveFile.current.activeParty[i]].oEntity != Player.instance.splitEntity)
			{
				members.Add(party[SaveFile.current.activeParty[i]].oEntity);
			}
		}

		return members.ToArray();
	}

	/// <summary>
	/// The base entity comes first when withPlayer is set, followed by every follower, NPCs
	/// included. activeParty is not consulted.
	/// </summary>
	public static Entity[] GetAllFollowers(bool withPlayer = true)
	{
		List<Entity> entities = new List<Entity>();
		if (withPlayer)
		{
			entities.Add(Player.instance.baseEntity);
		}

		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			entities.Add(Player.instance.followers[i]);
		}

		return entities.ToArray();
	}

	/// <summary>
	/// While splitParty is set, only Player.entity is returned; passing all=true ignores that flag
	/// and returns each active member's oEntity.
	/// </summary>
	public static Entity[] GetPartyEntities(bool all = false)
	{
		UpdateFollowerEntities();
		if (Player.instance.splitParty && !all)
		{
			return new Entity[1] { Player.entity };
		}

		List<Entity> entities = new List<Entity>();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			entities.Add(party[SaveFile.current.activeParty[i]].oEntity);
		}

		return entities.ToArray();
	}

	/// <summary>
	/// Player.entity comes first, then followers in list order.
	/// </summary>
	public static Vector2[] GetPositions()
	{
		List<Vector2> positions = new List<Vector2> { Player.entity.GlobalPosition };
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			positions.Add(Player.instance.followers[i].GlobalPosition);
		}

		return positions.ToArray();
	}

	/// <summary>
	/// Returns the battler whose internalID equals id. With onlyInParty set and id not active,
	/// every iteration is skipped and null is returned. ALL and None never match, so they also give
	/// null.
	/// </summary>
	public static Battlers GetMember(IDs id, bool onlyInParty = true)
	{
		for (int i = 0; i < party.Count; i++)
		{
			if (onlyInParty && !SaveFile.current.activeParty.Contains((int)id))
			{
				continue;
			}

			if (party[i].internalID == (int)id)
			{
				return party[i];
			}
		}

		return null;
	}

	/// <summary>
	/// The mean of each active member's HPPercent. An empty active party divides 0 by 0, which
	/// gives NaN for float.
	/// </summary>
	public static float HPPercent()
	{
		float total = 0f;
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			total += party[SaveFile.current.activeParty[i]].HPPercent();
		}

		return total / (float)SaveFile.current.activeParty.Count;
	}

	/// <summary>
	/// Turns every follower, NPCs included, and the base entity; LookAt(Direction) below turns only
	/// the split view.
	/// </summary>
	public static void LookAtFollowers(Entity.Direction direction)
	{
		Entity[] allFollowers = GetAllFollowers();
		foreach (Entity follower in allFollowers)
		{
			follower.LookAt(direction);
		}
	}

	public static void LookAt(Entity.Direction direction)
	{
		Entity[] splitParty = GetSplitParty();
		foreach (Entity entity in splitParty)
		{
			entity.LookAt(direction);
		}
	}

	/// <summary>
	/// The member whose body is Player.entity is skipped, because the controlled body moves on its
	/// own.
	/// </summary>
	public static void MoveAndSlide()
	{
		UpdateFollowerEntities();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			if (party[SaveFile.current.activeParty[i]].oEntity != Player.entity)
			{
				party[SaveFile.current.activeParty[i]].oEntity.MoveAndSlide();
			}
		}
	}

	/// <summary>
	/// For each uncontrolled member whose position hits an object on the mask passed to
	/// Common.DoRaycast, one MoveAndSlide runs with CollisionLayer set to 1. The saved layer is
	/// then restored, so the change lasts only for that step.
	/// </summary>
	public static void CheckColliders()
	{
		UpdateFollowerEntities();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			if (party[SaveFile.current.activeParty[i]].oEntity != Player.entity && Common.DoRaycast(party[SaveFile.current.activeParty[i]].oEntity.GlobalPosition, 524289u)?.obj != null)
			{
				uint collisionLayer = party[SaveFile.current.activeParty[i]].oEntity.CollisionLayer;
				party[SaveFile.current.activeParty[i]].oEntity.CollisionLayer = 1u;
				party[SaveFile.current.activeParty[i]].oEntity.MoveAndSlide();
				party[SaveFile.current.activeParty[i]].oEntity.CollisionLayer = collisionLayer;
			}
		}
	}

	/// <summary>
	/// The leader's position is read before DeleteAllEntities frees the body. activeParty is
	/// replaced before spawning, so ids[0]'s battler becomes the new leader; ids must therefore
	/// hold at least one entry. FollowerSetUp is deferred to idle time. The leader is then moved to
	/// the last child slot of its parent.
	/// </summary>
	public static void ChangeParty(IList<int> ids)
	{
		Vector2 leaderPos = Player.entity.GlobalPosition;
		DeleteAllEntities();
		SaveFile.current.activeParty = ids.ToList();
		SpawnNewPlayer(party[ids[0]].id, leaderPos);
		Room.SpawnFollowers();
		Player.instance.CallDeferred(Player.MethodName.FollowerSetUp);
		Player.entity.GetParent().MoveChild(Player.entity, Player.entity.GetParent().GetChildCount() - 1);
	}

	/// <summary>
	/// Converts each enum value to its roster index and forwards the list.
	/// </summary>
	public static void ChangeParty(IList<Party.IDs> ids)
	{
		List<int> indices = new List<int>();
		for (int i = 0; i < ids.Count; i++)
		{
			indices.Add((int)ids[i]);
		}

		ChangeParty(indices);
	}

	public static void LookAt(Vector2 pos)
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].LookAt(pos, false, DiagonalMove.DownDir.None);
		}

		Player.entity.LookAt(pos, false);
	}

	/// <summary>
	/// Only the first entity gets `noise`, so the sound plays once however many bodies show the
	/// emoticon.
	/// </summary>
	public static void Emoticon(Entity.Emoticons emoticon, bool noise = false)
	{
		Entity[] splitParty = GetSplitParty();
		for (int i = 0; i < splitParty.Length; i++)
		{
			splitParty[i].Emoticon(emoticon, i == 0 && noise);
		}
	}

	public static void SortingOrder(int z)
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].ZIndex = z;
		}

		Player.entity.ZIndex = z;
	}

	/// <summary>
	/// Also empties the saved follower list and checks each node before freeing it. DeleteFollowers
	/// below only frees the nodes and clears the list, leaving save data as it was.
	/// </summary>
	public static void ClearFollowers()
	{
		SaveFile.current.followers.Clear();
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			if (GodotObject.IsInstanceValid(Player.instance.followers[i]))
			{
				Player.instance.followers[i].QueueFree();
			}
		}

		Player.instance.followers.Clear();
	}

	/// <summary>
	/// True only when no follower and not the leader has a `moving` state.
	/// </summary>
	public static bool IsStopped()
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			if (Player.instance.followers[i].moving != null)
			{
				return false;
			}
		}

		return Player.entity.moving == null;
	}

	/// <summary>
	/// With no state the colliders flip: on when the leader's is off, otherwise off.
	/// </summary>
	public static void ChangeCollider() => ChangeCollider(Player.instance.baseEntity.collider.Disabled);

	/// <summary>
	/// state true enables the colliders (Disabled = !state) on the base entity and every follower.
	/// </summary>
	public static void ChangeCollider(bool state)
	{
		Player.instance.baseEntity.collider.Disabled = !state;
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].collider.Disabled = !state;
		}
	}

	/// <summary>
	/// The bonus goes to active members only, while UpdateStats then recomputes every battler.
	/// </summary>
	public static void AddBonus(bool increaseLV = false, int atk = 5, int hp = 10, int def = 5)
	{
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			party[SaveFile.current.activeParty[i]].AddBonus(increaseLV, atk, hp, def);
		}

		UpdateStats();
	}

	/// <summary>
	/// Returns {ATK, DEF, MAGIC} as they would be with item id in replaceSlot. Whatever that slot
	/// holds is replaced, and other slots with value &gt; 0 add their stats. For example, default
	/// ATK 60 + ATKBONUS 5 + an item with atk 10 gives 75. Magic from items counts here regardless
	/// of doMagicMenu, and MAXHP is not included.
	/// </summary>
	public static int[] StatPreview(int partyIndex, Items.IDs id, int replaceSlot)
	{
		int[] stats = new int[3]
		{
			partyDefault[partyIndex].ATK + party[partyIndex].ATKBONUS,
			partyDefault[partyIndex].DEF + party[partyIndex].DEFBONUS,
			partyDefault[partyIndex].MAGIC
		};
		for (int i = 0; i < 3; i++)
		{
			if (i == replaceSlot)
			{
				stats[0] += Texts.items[id].atk;
				stats[1] += Texts.items[id].def;
				stats[2] += Texts.items[id].magic;
			}
			else if (party[partyIndex].EQUIP[i] > 0)
			{
				stats[0] += Texts.items[(Items.IDs)party[partyIndex].EQUIP[i]].atk;
				stats[1] += Texts.items[(Items.IDs)party[partyIndex].EQUIP[i]].def;
				stats[2] += Texts.items[(Items.IDs)party[partyIndex].EQUIP[i]].magic;
			}
		}

		return stats;
	}

	/// <summary>
	/// Each stat is rebuilt from partyDefault plus the matching bonus field, then each slot with
	/// value &gt; 0 adds its item stats. For example, KANAKO's 65 + ATKBONUS 5 + an item with atk 8
	/// gives 78. Item magic is added only for doMagicMenu battlers.
	/// </summary>
	public static void UpdateStats()
	{
		for (int i = 0; i < party.Count; i++)
		{
			party[i].ATK = partyDefault[i].ATK + party[i].ATKBONUS;
			party[i].DEF = partyDefault[i].DEF + party[i].DEFBONUS;
			party[i].MAXHP = partyDefault[i].MAXHP + party[i].HPBONUS;
			party[i].MAGIC = partyDefault[i].MAGIC;
			for (int j = 0; j < 3; j++)
			{
				if (party[i].EQUIP[j] > 0)
				{
					party[i].ATK += Texts.items[(Items.IDs)party[i].EQUIP[j]].atk;
					party[i].DEF += Texts.items[(Items.IDs)party[i].EQUIP[j]].def;
					party[i].MAXHP += Texts.items[(Items.IDs)party[i].EQUIP[j]].maxHP;
					if (party[i].doMagicMenu)
					{
						party[i].MAGIC += Texts.items[(Items.IDs)party[i].EQUIP[j]].magic;
					}
				}
			}
		}
	}

	public static void DeleteFollowers()
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].QueueFree();
		}

		Player.instance.followers.Clear();
	}

	/// <summary>
	/// id is a roster index; the method returns false if id is not active. With updateFollowers,
	/// the follower node that is the member's oEntity is freed and dropped from the list. The
	/// member then leaves activeParty and loses its follow flag, and oEntity links are rebuilt.
	/// </summary>
	public static bool Remove(int id, bool updateFollowers = true)
	{
		UpdateFollowerEntities();
		if (SaveFile.current.activeParty.Contains(id))
		{
			if (updateFollowers)
			{
				for (int i = 0; i < Player.instance.followers.Count; i++)
				{
					if (Player.instance.followers[i] == party[id].oEntity)
					{
						Player.instance.followers[i].QueueFree();
						Player.instance.followers.RemoveAt(i);
					}
				}
			}

			SaveFile.current.activeParty.Remove(id);
			SaveFile.current.flags.Remove(party[id].partyFlag);
			UpdateFollowerEntities();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Only the first follower with a matching entity id is removed.
	/// </summary>
	public static void RemoveFollower(Entity.IDs id, bool deleteEntity = true)
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			if (Player.instance.followers[i].id == id)
			{
				RemoveFollower(Player.instance.followers[i], deleteEntity);
				break;
			}
		}
	}

	/// <summary>
	/// With deleteEntity false, the node stays in the scene but is detached from the follow list
	/// and from the saved followers.
	/// </summary>
	public static void RemoveFollower(Follower entity, bool deleteEntity = true)
	{
		Player.instance.followers.Remove(entity);
		SaveFile.current.followers.Remove(entity.id);
		if (deleteEntity)
		{
			entity.QueueFree();
		}
	}

	/// <summary>
	/// Every follower is stacked one unit above the leader, and the follow step is reset so the
	/// trail starts fresh.
	/// </summary>
	public static void TeleportFollowers()
	{
		Player.instance.ResetFollowStep();
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].GlobalPosition = Player.entity.GlobalPosition + Vector2.Up;
		}
	}

	/// <summary>
	/// There is one HUD per roster slot; HUD i is visible when i is less than the active count.
	/// With three or fewer active members, X comes from PartyHUD.pPos[count - 1][i]. resetPos puts
	/// Y back to 0.
	/// </summary>
	public static void UpdateHUD(bool resetPos = true)
	{
		for (int i = 0; i < party.Count; i++)
		{
			DWMenu.instance.partyHUDs[i].Visible = i < SaveFile.current.activeParty.Count();
			if (SaveFile.current.activeParty.Count <= 3)
			{
				DWMenu.instance.partyHUDs[i].Position = new Vector2(PartyHUD.pPos[SaveFile.current.activeParty.Count() - 1][i], DWMenu.instance.partyHUDs[i].Position.Y);
			}

			if (resetPos)
			{
				DWMenu.instance.partyHUDs[i].Position = new Vector2(DWMenu.instance.partyHUDs[i].Position.X, 0f);
			}

			DWMenu.instance.partyHUDs[i].Update();
		}
	}

	/// <summary>
	/// Meant to be called repeatedly: each call moves Y 20% of the way toward -21 for the current
	/// member and toward 0 for the others. Starting at 0, the current member goes to -4.2, then
	/// -7.56.
	/// </summary>
	public static void ShowBattleCommands(int current)
	{
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			DWMenu.instance.partyHUDs[i].Position = new Vector2(DWMenu.instance.partyHUDs[i].Position.X, Mathf.Lerp(DWMenu.instance.partyHUDs[i].Position.Y, current == i ? (-21) : 0, 0.2f));
		}
	}

	/// <summary>
	/// activeParty slot i receives GetOWEntityByIndex(i). A slot with no matching follower gets
	/// null.
	/// </summary>
	public static void UpdateFollowerEntities()
	{
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			party[SaveFile.current.activeParty[i]].oEntity = GetOWEntityByIndex(i);
		}
	}

	/// <summary>
	/// Index 0 is the base entity and index k is followers[k-1]. Anything beyond the follower
	/// count, or a missing Player.instance, gives null.
	/// </summary>
	public static Entity GetOWEntityByIndex(int entityIndex)
	{
		if (Player.instance == null)
		{
			return null;
		}

		if (entityIndex == 0)
		{
			return Player.instance.baseEntity;
		}

		if (entityIndex <= Player.instance.followers.Count)
		{
			return Player.instance.followers[entityIndex - 1];
		}

		return null;
	}

	/// <summary>
	/// Follower ids are first rewritten from activeParty. The search then ignores the split state,
	/// because it passes all: true.
	/// </summary>
	public static Entity GetOWEntityByID(Entity.IDs id)
	{
		UpdateFollowerIDs();
		Entity[] partyEntities = GetPartyEntities(all: true);
		for (int i = 0; i < partyEntities.Length; i++)
		{
			if (partyEntities[i].id == id)
			{
				return partyEntities[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Only the first battler with the entity's id plays a particle. In HardMode, Clover uses the
	/// particle name with "b" appended.
	/// </summary>
	public static void PlaySplitParticle(Entity entity)
	{
		for (int i = 0; i < party.Count; i++)
		{
			if (party[i].id == entity.id)
			{
				if (party[i].id == Entity.IDs.Clover && SaveFile.HasFlag(SaveFile.Flags.HardMode))
				{
					Main.Particle(party[i].splitPart + "b", Vector2.Up * 16f, 1, entity, true);
				}
				else
				{
					Main.Particle(party[i].splitPart, Vector2.Up * 16f, 1, entity, true);
				}

				Audio.PlaySound("snd_break2.wav");
				break;
			}
		}
	}

	public static void FlipSprites(bool flip)
	{
		Entity[] partyEntities = GetPartyEntities();
		foreach (Entity entity in partyEntities)
		{
			entity.FlipSprite(flip);
		}
	}

	public static void FlipSprites(bool[] flips)
	{
		Entity[] partyEntities = GetPartyEntities();
		for (int i = 0; i < partyEntities.Length && i < flips.Length; i++)
		{
			partyEntities[i].FlipSprite(flips[i]);
		}
	}

	/// <summary>
	/// Follower i takes the id of the battler in activeParty slot i + 1 and becomes that battler's
	/// `entity`. The loop stops at the shorter of the follower count and the active count minus the
	/// leader, so NPC followers further back keep their ids.
	/// </summary>
	public static void UpdateFollowerIDs()
	{
		if (Player.instance == null)
		{
			return;
		}

		for (int i = 0; i < Player.instance.followers.Count && i < SaveFile.current.activeParty.Count - 1; i++)
		{
			Player.instance.followers[i].id = party[SaveFile.current.activeParty[i + 1]].id;
			party[SaveFile.current.activeParty[i + 1]].entity = Player.instance.followers[i];
		}
	}

	/// <summary>
	/// ids[0] == ALL returns true whatever follows it, and an empty list throws on ids[0]. With
	/// checkAlive, HP at or below 0 counts as absent.
	/// </summary>
	public static bool HasMembers(List<Party.IDs> ids, bool checkAlive = false)
	{
		if (ids[0] == Party.IDs.ALL)
		{
			return true;
		}

		for (int i = 0; i < ids.Count; i++)
		{
			if (!SaveFile.current.activeParty.Contains((int)ids[i]))
			{
				return false;
			}

			if (checkAlive && party[(int)ids[i]].HP <= 0)
			{
				return false;
			}
		}

		return true;
	}

	public static int AlivePartyAmount()
	{
		int alive = 0;
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			if (party[SaveFile.current.activeParty[i]].HP > 0)
			{
				alive++;
			}
		}

		return alive;
	}

	/// <summary>
	/// Covers the whole roster, not only active members. Only battlers at or below 0 HP change,
	/// going to MAXHP or to 1.
	/// </summary>
	public static void ReviveAll(bool fullHP)
	{
		for (int i = 0; i < party.Count; i++)
		{
			if (party[i].HP <= 0)
			{
				if (fullHP)
				{
					party[i].HP = party[i].MAXHP;
				}
				else
				{
					party[i].HP = 1;
				}
			}
		}
	}

	/// <summary>
	/// This method has no upper clamp to MAXHP. survive lifts anyone at or below 0 to 1.
	/// Contains(i) works because a roster index equals its IDs value.
	/// </summary>
	public static void ChangeHP(int amt, bool survive = false, bool onlyInParty = true)
	{
		for (int i = 0; i < party.Count; i++)
		{
			if (!onlyInParty || SaveFile.current.activeParty.Contains(i))
			{
				party[i].HP += amt;
				if (survive && party[i].HP <= 0)
				{
					party[i].HP = 1;
				}
			}
		}
	}

	/// <summary>
	/// While a split entity exists, the base entity is moved instead of Player.entity.
	/// </summary>
	public static void Reparent(Node node)
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].Reparent(node);
		}

		if (Player.instance.splitEntity != null)
		{
			Player.instance.baseEntity.Reparent(node);
		}
		else
		{
			Player.entity.Reparent(node);
		}
	}

	/// <summary>
	/// Player.entity is null-checked here, but the follower list is not.
	/// </summary>
	public static void StopMoving(bool idleAnim = true)
	{
		Player.entity?.StopMoving(idleAnim ? Entity.Animations.Idle : Entity.Animations.None);
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].StopMoving(idleAnim ? Entity.Animations.Idle : Entity.Animations.None);
		}
	}

	/// <summary>
	/// The leader goes to the node, and follower i goes to child i, which is read as a Node2D.
	/// </summary>
	public static void SetPosition(Node2D node)
	{
		Player.entity.GlobalPosition = node.GlobalPosition;
		for (int i = 0; i < Player.instance.followers.Count && i < node.GetChildCount(); i++)
		{
			Player.instance.followers[i].GlobalPosition = node.GetChild<Node2D>(i).GlobalPosition;
		}
	}

	/// <summary>
	/// pos[0] is the leader and pos[i + 1] is follower i, so an empty array throws.
	/// </summary>
	public static void SetPosition(in Vector2[] pos)
	{
		Player.entity.GlobalPosition = pos[0];
		for (int i = 0; i < Player.instance.followers.Count && i + 1 < pos.Length; i++)
		{
			Player.instance.followers[i].GlobalPosition = pos[i + 1];
		}
	}

	/// <summary>
	/// Followers are placed 0.01 units above the point rather than exactly on it.
	/// </summary>
	public static void SetPosition(in Vector2 pos)
	{
		Player.entity.GlobalPosition = pos;
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].GlobalPosition = pos + Vector2.Up * 0.01f;
		}
	}

	/// <summary>
	/// Refills HP for every battler on the roster, then redraws the HUD with its Y positions reset.
	/// </summary>
	public static void Heal(bool playSound = true, bool doParticle = false)
	{
		for (int i = 0; i < party.Count; i++)
		{
			party[i].HP = party[i].MAXHP;
		}

		if (playSound)
		{
			Audio.PlaySound("snd_power.wav");
		}

		UpdateHUD();
	}

	public static void AnimMod(Entity.AnimMods mod = Entity.AnimMods.None)
	{
		Player.entity.animMod = mod;
		Player.entity.UpdateAnim(true);
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].animMod = mod;
			Player.instance.followers[i].UpdateAnim(true);
		}
	}

	/// <summary>
	/// Ten ints per battler, in this order: HP, MAXHP, ATKBONUS, DEFBONUS, LV, the three EQUIP
	/// slots, title, HPBONUS. Any reader must use the same order.
	/// </summary>
	public static List<int[]> GetPartyStats()
	{
		List<int[]> stats = new List<int[]>();
		for (int i = 0; i < party.Count; i++)
		{
			stats.Add(new int[10] { party[i].HP, party[i].MAXHP, party[i].ATKBONUS, party[i].DEFBONUS, party[i].LV, party[i].EQUIP[0], party[i].EQUIP[1], party[i].EQUIP[2], party[i].title, party[i].HPBONUS });
		}

		return stats;
	}

	/// <summary>
	/// Turns an existing entity into a Follower in place. The instance id, a copy of replaceAnim
	/// and asymmetrical are read before SetScript, because the object is fetched again through
	/// InstanceFromId after the swap and those values are then restored. The deferred calls queued
	/// first run at idle time.
	/// </summary>
	public static Follower AddNPCFollower(Entity entity, bool npc = true)
	{
		Entity.IDs id = entity.id;
		entity.ClearTrailObjs();
		entity.CallDeferred(Node.MethodName._EnterTree);
		entity.CallDeferred(Entity.MethodName.ChangeMod, (int)entity.animMod);
		entity.CallDeferred(Entity.MethodName.TryUpdateComponents, true);
		ulong instanceId = entity.GetInstanceId();
		Array<Array<Variant>> replaceAnim = entity.replaceAnim.Duplicate();
		bool asymmetrical = entity.asymmetrical;
		entity.SetScript(followerScript);
		Follower follower = (Follower)GodotObject.InstanceFromId(instanceId);
		// A party member's index is activeParty.Count - 2, because AddFollower has already added
		// it; with three active members that gives 1. NPCs queue after both party members and
		// saved followers.
		if (!npc)
		{
			follower.followIndex = SaveFile.current.activeParty.Count - 2;
		}
		else
		{
			follower.followIndex = SaveFile.current.activeParty.Count + (SaveFile.current.followers.Count - 2);
		}

		follower.replaceAnim = replaceAnim;
		follower.asymmetrical = asymmetrical;
		follower.TryUpdateComponents(true);
		follower.id = id;
		Player.instance?.ResetFollowStep();
		return follower;
	}

	/// <summary>
	/// Makes each follower's followIndex equal to its position in the list.
	/// </summary>
	public static void UpdateFollowerDistances()
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			Player.instance.followers[i].followIndex = i;
		}
	}

	/// <summary>
	/// A roster battler is added to activeParty before AddNPCFollower runs, so the index there
	/// counts it, and its follow flag is set. Any other entity becomes an NPC follower and leaves
	/// activeParty unchanged. No check for duplicates is made.
	/// </summary>
	public static void AddFollower(Entity entity)
	{
		for (int i = 0; i < party.Count; i++)
		{
			if (party[i].id == entity.id)
			{
				SaveFile.current.activeParty.Add(i);
				AddNPCFollower(entity, npc: false);
				SaveFile.AddFlag(party[i].partyFlag);
				return;
			}
		}

		AddNPCFollower(entity);
	}

	/// <summary>
	/// An id that is already active is ignored. New followers start at the current follower count,
	/// so they queue behind those already present.
	/// </summary>
	public static void AddFollower(IDs id, bool updateEntities = true, bool spawnInvisible = false)
	{
		if (!SaveFile.current.activeParty.Contains((int)id))
		{
			SaveFile.current.activeParty.Add((int)id);
			SaveFile.AddFlag(party[(int)id].partyFlag);
			if (updateEntities)
			{
				SpawnFollowers(spawnInvisible, Player.instance.followers.Count);
			}
		}
	}

	/// <summary>
	/// Each follower it spawns gets the next followIndex, counting up from startFollowIndex. It is
	/// loaded from its scene and swapped to the Follower script the same way as in AddNPCFollower.
	/// </summary>
	public static void SpawnFollowers(bool spawnInvisible = false, int startFollowIndex = 0)
	{
		Player.instance.ResetFollowStep();
		foreach (SaveFile.Flags key in followers.Keys)
		{
			if (SaveFile.current.flags.Contains(key) && Player.instance.followers.FirstOrDefault((Follower x) => x.id == followers[key]) == null)
			{
				Entity entity;
				// AddChild is deferred, so the entity is not in the tree yet while its script and
				// fields are set below.
				Room.current.CallDeferred(Node.MethodName.AddChild, entity = GD.Load<PackedScene>($"res://Objects/Characters/{followers[key]}.tscn").Instantiate<Entity>());
				if (spawnInvisible)
				{
					entity.Visible = false;
				}
				ulong instanceId = entity.GetInstanceId();
				Array<Array<Variant>> replaceAnim = entity.replaceAnim.Duplicate();
				bool asymmetrical = entity.asymmetrical;
				entity.SetScript(followerScript);
				Follower follower = (Follower)GodotObject.InstanceFromId(instanceId);
				follower.TryUpdateComponents(true);
				follower.replaceAnim = replaceAnim;
				follower.followIndex = startFollowIndex;
				follower.asymmetrical = asymmetrical;
				follower.id = followers[key];
				// A new follower starts on the leader, in the look of the world it is in.
				follower.Position = Room.current.ToLocal(Player.instance.baseEntity.GlobalPosition + Vector2.Up);
				Player.SetDWMod(follower);
				startFollowIndex++;
			}
		}
	}

	/// <summary>
	/// Frees every battler's oEntity, the leader included, and every follower, NPCs included. Each
	/// node is checked with IsInstanceValid before QueueFree.
	/// </summary>
	public static void DeleteAllEntities()
	{
		UpdateFollowerEntities();
		for (int i = 0; i < party.Count; i++)
		{
			if (GodotObject.IsInstanceValid(party[i].oEntity))
			{
				party[i].oEntity.QueueFree();
			}
		}

		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			if (GodotObject.IsInstanceValid(Player.instance.followers[i]))
			{
				Player.instance.followers[i].QueueFree();
			}
		}

		Player.instance.followers.Clear();
	}

	/// <summary>
	/// Returns the roster index of the first battler with the same entity id, or None.
	/// </summary>
	public static Party.IDs GetIDFromEntity(Entity entity)
	{
		for (int i = 0; i < party.Count; i++)
		{
			if (party[i].id == entity.id)
			{
				return (Party.IDs)i;
			}
		}

		return Party.IDs.None;
	}

	public static void Visible(bool state)
	{
		Entity[] partyEntities = GetPartyEntities();
		foreach (Entity entity in partyEntities)
		{
			entity.Visible = state;
		}
	}

	/// <summary>
	/// The leader's position history is cleared before Player.SetUp takes the new body.
	/// </summary>
	public static Entity SpawnNewPlayer(Entity.IDs id, Vector2 pos)
	{
		Entity entity = Entity.Create(id, pos);
		Player.instance.pos.Clear();
		Player.SetUp(entity);
		return entity;
	}

	/// <summary>
	/// Deactivates every follower except the split entity, and the base entity too. The base entity
	/// is then marked as the split entity, and activeParty is reduced to its roster index.
	/// </summary>
	public static void MakeSplitLeader()
	{
		for (int i = 0; i < Player.instance.followers.Count; i++)
		{
			if (Player.instance.followers[i] != Player.instance.splitEntity)
			{
				Main.SetActive(Player.instance.followers[i], false);
			}
		}

		Main.SetActive(Player.instance.baseEntity, false);
		Player.instance.splitEntity = Player.instance.baseEntity;
		SaveFile.current.activeParty = [(int)GetIDFromEntity(Player.instance.baseEntity)];
	}

	/// <summary>
	/// The controlled body's id, position, facing and animMod are read before DeleteAllEntities.
	/// The party is rebuilt with Clover at colePos; party[0] is skipped because slot 0 is set to 0.
	/// AddFollower only records membership and flags, and SpawnFollowers creates the bodies.
	/// Control then returns to the entity with the saved id, which is placed where the old body
	/// was.
	/// </summary>
	public static void ReturnSplit(int[] party, Vector2 colePos)
	{
		Entity.IDs id = Player.entity.id;
		Vector2 position = Player.entity.GlobalPosition;
		Entity.Direction direction = Player.entity.direction;
		Entity.AnimMods animMod = Player.entity.animMod;
		DeleteAllEntities();
		SpawnNewPlayer(Entity.IDs.Clover, colePos);
		SaveFile.current.activeParty = new List<int> { 0 };
		for (int i = 1; i < party.Length; i++)
		{
			AddFollower((IDs)party[i], updateEntities: false, spawnInvisible: false);
		}
		SpawnFollowers();

		UpdateFollowerIDs();
		Room.SpawnFollowers();
		UpdateFollowerEntities();
		Player.AssumeControl(GetOWEntityByID(id), unSplit: true);
		Player.entity.GlobalPosition = position;
		Player.entity.animMod = animMod;
		Player.entity.LookAt(direction, true);
	}
}
