/*
 * Runs a fishing minigame. After dialogue and a yes/no prompt, Routine moves the party into place
 * and calls GameLoop once per frame until the player backs out. GameLoop is a state machine:
 * Casting aims the cursor, Main waits for a bite, and Reel plays directional prompts. It pauses
 * while the shared action coroutine runs, so Cast, PromptSuccess and the coroutines they chain
 * block input until they finish. FishLoop moves each FishEntity through its own integer states and
 * spawns shadows, while FishScale, called every frame from _Process, resizes them and measures
 * their distance to the bobber. A landed catch is stored in SaveFile.current.fishes, which the
 * sign and the fan conversation read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Godot;

public partial class Fish : Node2D
{
	[Export] Node2D[] partyPos;
	[Export] Sprite2D cursor, cast;
	[Export] AudioStream reelMusic, castMusic;
	private CpuParticles2D part;
	private Node2D prompt;
	/// <summary>
	/// Index 0 is the bobber in flight, 1 and 2 alternate while it floats, 3 shows a bite, and 4 is
	/// the shadow texture given to every spawned fish.
	/// </summary>
	Texture2D[] texs = { GD.Load<Texture2D>("res://Sprites/Props/Fish/FishBobber2.tres"), GD.Load<Texture2D>("res://Sprites/Props/Fish/FishBobber.tres"), GD.Load<Texture2D>("res://Sprites/Props/Fish/FishBobber3.tres"), GD.Load<Texture2D>("res://Sprites/Props/Fish/FishBobber4.tres"), GD.Load<Texture2D>("res://Sprites/Props/Fish/FishShadow.tres") };
	Texture2D[] fishTex = { };
	/// <summary>
	/// promptDir indexes both this array and Main.keys, so the key at index i must match the arrow
	/// drawn at promptAngle[i].
	/// </summary>
	readonly float[] promptAngle = { 180, 0, 90, 270 };
	const float radius = 100;
	const int max = 5;
	/// <summary>
	/// While this runs, GameLoop skips all input and fish updates; _Process clears it once it is
	/// done.
	/// </summary>
	Coroutine action;
	State state;
	public List<FishEntity> fishes = new List<FishEntity>();
	int combo;
	int promptDir;
	/// <summary>
	/// time drives the flashing and bobbing sine waves, spawn counts down to the next spawn, and
	/// promptTime is what is left of the current reel prompt, all in Main.deltaTime units.
	/// </summary>
	float time, spawn, promptTime;
	/// <summary>
	/// The hooked fish, or null; at most one fish is hooked at a time, and its presence decides
	/// what Confirm does in Main.
	/// </summary>
	FishEntity fishing;
	/// <summary>
	/// Indexed by (int)FishTypes, so the file's lines must follow the enum order.
	/// </summary>
	string[] fishNames;
	private enum State
	{
		None, Casting, Main, Reel
	}

	public enum FishTypes
	{
		Bass, Bluegill, Koi, Snakehead, Gar, Catfish, Eel, Trout, Froggit, Carp, Salmon
	}
	public class FishEntity
	{
		public FishTypes type;
		/// <summary>
		/// A random 0.5 to 1.3 blend between the type's difficulty bounds, so values above 1 go
		/// past the listed maximum.
		/// </summary>
		public float size;
		public float distance;
		public float lifeTime;
		/// <summary>
		/// Timer reused per state: it counts down while waiting in state 1 and counts up in states
		/// 3, 4 and 6.
		/// </summary>
		public float idle;
		public float maxLife;
		public int hp;
		/// <summary>
		/// FishLoop states: 0 resting, 1 waiting to wander, 2 swimming to a target, 3 fleeing then
		/// removed, 4 noticing the bobber, 5 swimming to it, 6 hooked.
		/// </summary>
		public int state;
		public Sprite2D sprite;
		public Vector2 dir;
		public Vector2 target;
		public void Flee() {
			this.state = 3;
			this.idle = 0;
		}
		public float GetSize() {
			// Example: a Bass (3 to 6) with size 1.3 gives 3 + 3 × 1.3 = 6.9, shown as "6.90" in
			// the catch dialogue.
			return Mathf.Lerp(difficulty[this.type][0], difficulty[this.type][1], this.size);
		}
	}
	/// <summary>
	/// Each type maps to {low, high} bounds, used for the reported size and, clamped to 3..8, for
	/// the number of correct prompts needed to land the fish.
	/// </summary>
	static readonly Dictionary<FishTypes, int[]> difficulty = new Dictionary<FishTypes, int[]>
	{
		{FishTypes.Bass, new int[] {3,6 } },
		{FishTypes.Bluegill, new int[] {2,4 } },
		{FishTypes.Koi, new int[] {3,8 } },
		{FishTypes.Snakehead, new int[] {8,12 } },
		{FishTypes.Gar, new int[] {8,15} },
		{FishTypes.Catfish, new int[] {7,15} },
		{FishTypes.Eel, new int[] {3,7} },
		{FishTypes.Trout, new int[] {3,6} },
		{FishTypes.Froggit, new int[] {2,8} },
		{FishTypes.Carp, new int[] {4,6} },
		{FishTypes.Salmon, new int[] {5,7} },
	};

	void StartFish()
	{
		if (SaveFile.current.followers.Count > 0)
		{
			TextSystem.GetText("FishCant");
			return;
		}

		if (!SaveFile.HasFlag(SaveFile.Flags.AfterDinnerDay1))
		{
			TextSystem.GetText("KanakoFishD1");
			return;
		}
		Main.inEvent = Coroutine.Start(Routine());
	}
	public override void _EnterTree()
	{

		// GetAsText(true) drops carriage returns, so splitting on '\n' leaves clean names.
		fishNames = FileAccess.Open(Texts.textFolder + "FishNames.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
		part = cast.GetChild<CpuParticles2D>(0);
		prompt = cast.GetChild<Node2D>(1);
	}
	public override void _Process(double delta)
	{
		if (action?.done == true)
		{
			action = null;
		}
		FishScale();
	}
	IEnumerator Routine()
	{
		state = State.None;
		combo = 0;
		time = 0;
		spawn = 0;
		if (SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing) && !SaveFile.HasFlag(SaveFile.Flags.KanakoFishFirstTalk))
		{
			SaveFile.AddFlag(SaveFile.Flags.KanakoFishFirstTalk);
			// Each companion's first-time comment is flagged before it plays, so it appears once
			// per save.
			yield return TextSystem.Routine("KanakoFishD2");
        }
		if (SaveFile.HasFlag(SaveFile.Flags.GizmoFollowing) && !SaveFile.HasFlag(SaveFile.Flags.GizmoFishComment))
		{
			SaveFile.AddFlag(SaveFile.Flags.GizmoFishComment);
			yield return TextSystem.Routine("GizmoFish");
        }
		TextSystem.GetText("FishPrompt");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		// Option 0 of the FishPrompt choice starts fishing; any other answer ends the routine with
		// nothing changed.
		if (TextSystem.lastPrompt == 0)
		{
			Party.ChangeCollider(false);
			Party.MoveTo(Common.PosFromNode(partyPos), 0.5f, true, Entity.Direction.West);
			while (!Party.IsStopped())
			{
				yield return null;
			}
			Coroutine routine = Coroutine.Start(CameraController.Pan(GlobalPosition + 50 * Vector2.Left, 0.5f, true, 400f));
			Audio.ChangeMusic(castMusic, 1, 1, 1);
			// Waits for both the camera pan and the music change; a null Audio.routine counts as
			// done.
			while (!routine.done || Audio.routine?.done == false)
			{
				yield return null;
			}
			SetAnims();
			state = State.Casting;
			for (int i = 0; i < fishes.Count; i++)
			{
				if (GodotObject.IsInstanceValid(fishes[i].sprite))
				{
					fishes[i].sprite.QueueFree();
				}
			}
			fishes.Clear();
			// GameLoop returns false only when a cancel key is pressed during Casting.
			while (GameLoop())
			{
				yield return null;
			}
			state = State.None;
			cursor.Visible = false;
			Party.UpdateAnim();
			routine = Coroutine.Start(CameraController.PanToObj(Player.entity, 0.5f, true, true, true));
			while (!routine.done)
			{
				yield return null;
			}
			Party.ChangeCollider(true);
			Room.current.DoMusic(0);
			Player.instance.ResetFollowStep();
		}
	}
	Vector2 GetRandomPoint(float mult = 1)
	{
		// The length is uniform in 0..radius×mult and the angle is a whole degree, so points
		// cluster toward the centre; with mult 0.8 they lie within 80 units.
		return (Vector2.Up * (float)GD.RandRange(0d, (double)(Fish.radius * mult))).Rotated(Mathf.DegToRad(GD.RandRange(0, 360)));
	}
	bool GameLoop()
	{
		time += Main.deltaTime;
		if (!(action?.done == false))
		{
			switch (state)
			{
				case State.Casting:
					FishLoop();
					if (!cursor.Visible)
					{
						cursor.GlobalPosition = GlobalPosition;
						cursor.Visible = true;
                    }
					else
					{
						cursor.RotationDegrees += Main.deltaTime * -0.75f;
						cursor.GlobalPosition += Main.GetDirection().Normalized() * 2;
						// Clamping the local Position keeps the cursor within 85 units of its
						// parent's origin.
						cursor.Position = cursor.Position.LimitLength(85);
						if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
						{
							action = Coroutine.Start(Cast());
							// The state changes now, but GameLoop idles until Cast has finished
							// landing the bobber.
							state = State.Main;
							return true;
						}
						else if (Input.IsActionJustPressed(Main.keys[5]) || Input.IsActionJustPressed(Main.keys[6]))
						{
							Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
							return false;
						}
					}
					break;
				case State.Main:
					FishLoop();
					CastTexture();
					if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
					{
						if (fishing != null)
						{
							// Every other fish is sent to state 3 and later removed, leaving the
							// hooked one alone.
							for (int i = 0; i < fishes.Count; i++)
							{
								if (fishes[i] != fishing)
								{
									fishes[i].state = 3;
								}
							}
							Audio.PlaySound("snd_grab.wav");
							Player.entity.anim.Play("FishReel");
							if (SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing))
							{
								Party.party[1].oEntity.anim.Play("SitLook2");
							}
							Player.entity.shakeIntensity = 1;
							part.Emitting = true;
							state = State.Reel;
							BattleDR.ShowFloatingText(Texts.common[123], cast.GlobalPosition);
						}
						else
						{
							CancelReel();
						}
					}
					else if (Input.IsActionJustPressed(Main.keys[5]) || Input.IsActionJustPressed(Main.keys[6]))
					{
						// Cancel pulls the line only when nothing is hooked; once there is a bite,
						// only Confirm responds.
						if (fishing == null)
						{
							CancelReel();
						}
					}
					break;
				case State.Reel:
					Player.entity.shake = 5;
					FishLoop();
					// A hidden prompt starts a new round: 80 units to press the key for a random
					// direction 0..3.
					if (!prompt.Visible)
					{
						promptTime = 80;
						promptDir = GD.RandRange(0, 3);
						prompt.RotationDegrees = promptAngle[promptDir];
						prompt.Visible = true;
					}
					if (promptTime > 0)
					{
						prompt.Modulate = Mathf.Sin(time * 0.2f) > 0 ? Main.colorWhite : Main.colorDark;
						promptTime -= Main.deltaTime;
						// The loop stops once Fail clears fishing, so one wrong key ends the reel.
						for (int i = 0; i <= 3 && fishing != null; i++)
						{
							if (Input.IsActionJustPressed(Main.keys[i]))
							{
								if (i == promptDir)
								{
									// Each correct key costs one hp. PromptSuccess hides the
									// prompt, so the next frame opens a new round, or it reels in
									// when hp reaches 0. For example, hp 3 needs three correct
									// presses in a row.
									fishing.hp--;
									action = Coroutine.Start(PromptSuccess());
								}
								else
								{
									Fail();
								}
							}
						}
                    }
					else
					{
						Fail();
					}
					break;
			}
        }
		return true;
	}
	void Fail()
	{
		Audio.PlaySound("snd_break1.wav");
		BattleDR.ShowFloatingText(Texts.common[122], cast.GlobalPosition);
		combo = 0;
		state = State.Casting;
		// Fish set to flee may still be in the list, so the hooked one is looked up.
		RemoveFish(fishes.IndexOf(fishing));
		fishing = null;
		CancelReel();
		if (SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing))
		{
			Party.party[1].oEntity.anim.Play("SitDraw");
		}
	}
	IEnumerator PromptSuccess()
	{
		Audio.PlaySound("snd_shineselect.wav");
		prompt.Modulate = Main.colorYellow;
		// Holds the yellow flash for 20 units while this coroutine, as the action, blocks
		// GameLoop.
		for (float i = 0; i < 20; i += Main.deltaTime)
		{
			yield return null;
		}
		prompt.Modulate = Main.colorWhite;
		prompt.Visible = false;
		if (fishing.hp <= 0)
		{
			combo++;
			// Making the reel-back the new action keeps GameLoop blocked until the catch is shown
			// and recorded.
			action = Coroutine.Start(Cast(true));
		}
	}
	void CancelReel()
	{
		part.Emitting = false;
		prompt.Visible = false;
        action = Coroutine.Start(Cast(true));
	}
	void CastTexture()
	{
		// A bite shows frame 3; otherwise frames 1 and 2 swap every half period of sin(time ×
		// 0.2), about every 15.7 units.
		cast.Texture = texs[fishing != null ? 3 : (Mathf.Sin(time * 0.2f) > 0 ? 1 : 2)];
	}
	void FishLoop()
	{
		// Iterates backwards because state 3 can call RemoveFish in the middle of the loop.
		for (int i = fishes.Count-1; i >= 0; i--)
		{
			// This check runs only while nothing is hooked. distance is 99999 outside Main, so
			// fish notice the bobber only within 16 units while it floats.
			if (fishing == null)
			{
				if (fishes[i].state == 1 || fishes[i].state == 2)
				{
					if (fishes[i].distance < 16)
					{
						fishes[i].idle = 0;
						fishes[i].state = 4;
					}
				}
			}
			switch (fishes[i].state)
			{
				case 0:
					// lifeTime only grows, so after the first 60 units a fish that returns to
					// state 0 moves straight on to state 1.
					if (fishes[i].lifeTime > 60)
					{
						fishes[i].state = 1;
						fishes[i].idle = GD.RandRange(60, 200);
					}
					break;
				case 1:
					if (fishes[i].lifeTime > 1600)
					{
						fishes[i].Flee();
					}
					else
					{
						if (fishes[i].idle <= 0)
						{
							fishes[i].state = 2;
							// The new target lies within 80 units of this node; dir is fixed here,
							// so the fish swims in a straight line.
							fishes[i].target = GlobalPosition + GetRandomPoint(0.8f);
							fishes[i].dir = fishes[i].sprite.GlobalPosition.DirectionTo(fishes[i].target);
						}
						else
						{
							fishes[i].idle -= Main.deltaTime;
						}
					}
					break;
				case 2:
					if (fishes[i].sprite.GlobalPosition.DistanceTo(fishes[i].target) > 5)
					{
						// Moves 0.25 per deltaTime unit until within 5 units of the target, then
						// rests in state 0.
						fishes[i].sprite.GlobalPosition += fishes[i].dir * 0.25f * Main.deltaTime;
					}
					else
					{
						fishes[i].state = 0;
					}
					break;
				case 3:
					if (fishes[i].idle < 60)
					{
						fishes[i].idle += Main.deltaTime;
					}
					else
					{
						// Removed after 60 units of fleeing, during which FishScale shrinks the
						// shadow to nothing.
						RemoveFish(i);
                    }
					break;
				case 4:
					if (fishes[i].idle < 30)
					{
						fishes[i].idle += Main.deltaTime;
					}
					else
					{
						fishes[i].idle = 0;
						fishes[i].state = 5;
					}
					break;
				case 5:
					if (fishes[i].distance > 1)
					{
						// Speed is 0.2 per unit and slows inside 2 units, where distance/2 drops
						// below 1; at distance 1.5 it moves 0.15 per unit.
						fishes[i].sprite.GlobalPosition += fishes[i].sprite.GlobalPosition.DirectionTo(cast.GlobalPosition) * Mathf.Clamp(fishes[i].distance / 2, 0, 1) * 0.2f * Main.deltaTime;
					}
					else
					{
						fishes[i].idle = 0;
						// A fish that arrives after another is already hooked swims off instead.
						if (fishing != null)
						{
							fishes[i].state = 3;
						}
						else
						{
							Audio.PlaySound("snd_swallow_ch1.wav");
							Main.Particle("WaterBurst", fishes[i].sprite.GlobalPosition);
							fishing = fishes[i];
							fishes[i].state = 6;
						}
						break;
                    }
					break;
				case 6:
					// While not reeling, a hooked fish escapes after 60 units if Confirm is not
					// pressed.
					if (state != State.Reel)
					{
						if (fishes[i].idle < 60)
						{
							fishes[i].idle += Main.deltaTime;
						}
						else
						{ 
							if (fishing == fishes[i])
							{
								fishing = null;
							}
							fishes[i].Flee();
							BattleDR.ShowFloatingText(Texts.common[122], cast.GlobalPosition);
						}
					}
					break;
            }
		}
		if (spawn > 0)
		{
			spawn -= Main.deltaTime;
		}
		else
		{
			// No spawning during Reel; each spawn restarts a random 120 to 300 unit wait.
			if (state == State.Main || state == State.Casting)
			{
				if (fishes.Count < max)
				{
					spawn = GD.RandRange(120, 300);
					SpawnFish();
				}
			}
		}
	}
	void RemoveFish(int i)
	{
		fishes[i].sprite.QueueFree();
		fishes.RemoveAt(i);
	}
	void SpawnFish()
	{
		// Integer RandRange is inclusive, so 0..10 covers all eleven FishTypes. distance starts at
		// 99999 so the bobber check ignores the fish until FishScale measures it.
		fishes.Add(new FishEntity { type = (FishTypes)GD.RandRange(0, 10), size = (float)GD.RandRange(0.5f, 1.3f), distance = 99999, maxLife = GD.RandRange(1600, 2800) });
		var fish = fishes[fishes.Count - 1];
		// Uses the same blend as GetSize, then rounds and clamps. A Koi (3 to 8) at size 0.8 gives
		// 3 + 5 × 0.8 = 7 prompts; a Gar at 1.3 gives 17.1, clamped to 8.
		fish.hp = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(difficulty[fishes[fishes.Count - 1].type][0], difficulty[fishes[fishes.Count - 1].type][1], fishes[fishes.Count - 1].size)), 3, 8);
		// Starts at zero scale so FishScale grows it in, at a local position within 80 units.
		var shadow = new Sprite2D { Texture = texs[4], Scale = Vector2.Zero, Position = GetRandomPoint(0.8f) };
		fish.sprite = shadow;
		AddChild(shadow);
	}
	
	IEnumerator Cast(bool back = false)
	{
		cursor.Visible = false;
		if (!back)
		{
			Player.entity.anim.Play("FishCast");
		}
		else
		{
			Audio.PlaySound("snd_splash.wav");
			part.Emitting = false;
			Player.entity.anim.PlayBackwards("FishCast");
			if (fishing?.hp <= 0)
			{
				fishing.sprite.Visible = false;
			}
		}
		Audio.PlaySound("snd_swing.wav");
		float elapsed = 0;
		while (elapsed < 5)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		cast.Visible = true;
		cast.Texture = texs[0];
		Vector2 startPos = Player.entity.GlobalPosition + Vector2.Up * 32;
		// The control point sits 50 units above the midpoint, giving the arc; the start is 32
		// units above the player.
		Vector2 mid = startPos.Lerp(cursor.GlobalPosition, 0.5f) + Vector2.Up * 50;
		elapsed = 0;
		var duration = 60f;
		while (elapsed < duration)
		{
			// With back, t runs from 1 to 0, carrying the bobber from the cursor to the rod.
			cast.GlobalPosition = Common.Beizier(startPos, mid, cursor.GlobalPosition, back ? 1 - (elapsed/duration) : elapsed / duration);
			yield return null;
			elapsed += Main.deltaTime;
		}
		if (back)
		{
			cast.Visible = false;
			state = State.Casting;
			if (fishing?.hp <= 0)
			{
				BattleDR.ShowFloatingText(Texts.common[124], Player.entity.GlobalPosition);
				var dialogue = Texts.GetDiagClone("FishGet");
				Audio.PlaySound("snd_item_ch1.wav");
				Player.entity.anim.Play("SideIdleHat");
				var size = fishing.GetSize();
				dialogue[0].text = dialogue[0].text.Replace("[NAME]", fishNames[(int)fishing.type]).Replace("[SIZE]", size.ToString("0.00"));
				dialogue[0].portrait = "Fish" + fishing.type.ToString();
				RemoveFish(fishes.IndexOf(fishing));
				if (SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing))
				{
					Party.party[1].oEntity.anim.Play("SitHappy");
				}
				TextSystem.SingleText(dialogue);
				while (TextSystem.instance.Visible)
				{
					yield return null;
				}
				// Entries are keyed by (int)type, with [0] the catch count and [1] the largest
				// size; both start at 0.
				if (!SaveFile.current.fishes.ContainsKey((int)fishing.type))
				{
					SaveFile.current.fishes.Add((int)fishing.type, new float[2]);
				}
				SaveFile.current.fishes[(int)fishing.type][0]++;
				if (size > SaveFile.current.fishes[(int)fishing.type][1])
				{
					SaveFile.current.fishes[(int)fishing.type][1] = size;
				}
				// fishing is cleared only after the record is written, because the lines above
				// still read it.
				fishing = null;
				if (SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing))
				{
					Party.party[1].oEntity.anim.Play("SitDraw");
				}
				Player.entity.anim.Play("FishOut");
			}
		}
		else
		{
			Audio.PlaySound("snd_splash.wav");
			Main.Particle("WaterBurst", cursor.GlobalPosition);
			for (int h = 0; h < fishes.Count; h++)
			{
				// A bobber landing within 20 units of a fish scares it off.
				if (fishes[h].sprite.GlobalPosition.DistanceTo(cast.GlobalPosition) < 20)
				{
					fishes[h].Flee();
				}
			}
		}
	}
	void SetAnims()
	{
		Party.UpdateFollowerEntities();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			switch (Party.party[SaveFile.current.activeParty[i]].oEntity.id) {
				case Entity.IDs.Clover:
					Party.party[SaveFile.current.activeParty[i]].oEntity.sprite.FlipH = true;
					Party.party[SaveFile.current.activeParty[i]].oEntity.anim.Play("FishOut");
					break;
				case Entity.IDs.Kanako:
					Party.party[SaveFile.current.activeParty[i]].oEntity.sprite.FlipH = false;
					Party.party[SaveFile.current.activeParty[i]].oEntity.anim.Play("SitDraw");
					break;
			}
		}
	}
	void FishScale()
	{
		var lerpWeight = Main.deltaTime * 0.05f;
		for (int i = 0; i < fishes.Count; i++)
		{
			if (state == State.None || fishes[i].state == 3)
			{
				fishes[i].sprite.Scale = fishes[i].sprite.Scale.Lerp(Vector2.Zero, lerpWeight);
			}
			else
			{
				// The target is InverseLerp(4,10,size) clamped to 0.5..1.5, plus a ±0.1 wobble. A
				// size-10 fish aims for 1.0, and anything at 7 or below sits at the 0.5 floor.
				fishes[i].sprite.Scale = fishes[i].sprite.Scale.Lerp((Mathf.Clamp(Mathf.InverseLerp(4,10, fishes[i].GetSize()), 0.5f,1.5f) + Mathf.Sin(fishes[i].lifeTime * 0.1f) * 0.1f) * Vector2.One, lerpWeight);
				// lifeTime advances only here, so fleeing fish and fish outside a session do not
				// age.
				fishes[i].lifeTime += Main.deltaTime;
			}
            // Opacity follows the length of the scale vector, so shadows fade in and out with
            // their size.
            fishes[i].sprite.Modulate = Main.colorClear.Lerp(Main.colorWhite, fishes[i].sprite.Scale.Length());
			if (state == State.Main)
			{
				fishes[i].distance = fishes[i].sprite.GlobalPosition.DistanceTo(cast.GlobalPosition);
			}
			else
			{
				// Outside Main, this sentinel keeps FishLoop from letting fish notice the bobber.
				fishes[i].distance = 99999;
			}
		}
	}
	void FishFanEventD2()
	{
        if (SaveFile.HasFlag(SaveFile.Flags.FishGuyTaskDay2))
		{
			TextSystem.GetText("FishFanD2After");
			return;
		}
		if (!SaveFile.HasFlag(SaveFile.Flags.FishGuyFirstTalk))
		{
			TextSystem.GetText("FishFanFirstDiag");
			SaveFile.AddFlag(SaveFile.Flags.FishGuyFirstTalk);
			return;
		}
		// Counts distinct species, since the save dictionary holds one key per type.
		if (SaveFile.current.fishes.Count >= 5)
		{
			TextSystem.GetText("FishFanD2Got");
			SaveFile.current.gold += 5;
            SaveFile.AddFlag(SaveFile.Flags.FishGuyTaskDay2);
			return;
		}
        TextSystem.GetText("FishFanD2");
    }
	void FishSign()
	{
		Main.inEvent = Coroutine.Start(FishSignRoutine());
	}
	IEnumerator FishSignRoutine()
	{
		TextSystem.GetText("FishSign");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		if (TextSystem.lastPrompt == 0)
		{
			TextSystem.GetText("FishInstructions");
		}else if (TextSystem.lastPrompt == 1)
		{
			if (SaveFile.current.fishes.Count == 0)
			{
				TextSystem.GetText("FishNone");
			}
			else
			{
				foreach(int fish in SaveFile.current.fishes.Keys)
				{
                    // Each species gets its own cloned dialogue, shown and waited on before the
                    // next one.
                    var texts = Texts.GetDiagClone("FishStat");
                    texts[0].text = texts[0].text.Replace("[NAME]", fishNames[fish]).Replace("[SIZE]", SaveFile.current.fishes[fish][1].ToString("0.00")).Replace("[AMT]", SaveFile.current.fishes[fish][0].ToString());
					texts[0].portrait = "Fish" + ((FishTypes)fish).ToString();
					TextSystem.SingleText(texts);
                    while (TextSystem.instance.Visible)
                    {
                        yield return null;
                    }
                }
			}
		}
	}

}
