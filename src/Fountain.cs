/*
 * Plays the fountain-sealing cutscene that ends a dark-world trip. A static entry (SchoolDW or
 * ChujinDW) loads the fountain room through Transition, walks the party into place and runs
 * dialogue. It then plays the normal or hard-mode sealing sequence and starts a light-world event.
 * Static coroutines reach the node through the static instance, which CreateShadow sets once the
 * deferred call runs. Each frame, _Process copies every party sprite onto a flipped black sprite
 * to draw its reflection. Both sealing routines finish in EndFountainAnim, which fades the souls,
 * clears the dark-world flag, raises every active member's LV and fades to black.
 */
using Godot;
using System.Collections;

public partial class Fountain : Sprite2D
{
	/// <summary>
	/// soul is handed to DWMenu in _Ready; kSoul is only placed near a character in the hard-mode
	/// sequence.
	/// </summary>
	[Export] private Sprite2D soul, kSoul;

	[Export] private AnimationPlayer mainAnim, colors, soulAnim, scrolling;
	[Export] private Node2D lightAnim;
	[Export] private Node2D[] partyPos, hardModePos;

	private readonly StringName matProperty = "shader_parameter/motion";
	private readonly StringName moveSide = "FountainMoveSide";
	private readonly StringName moveFront = "FountainMove";
	private readonly StringName holdHands = "FountainHandHold";

	/// <summary>
	/// Negates the Y of the copied sprite offset to match the FlipV mirror; an offset of (4, -10)
	/// becomes (4, 10).
	/// </summary>
	private readonly Vector2 offsetFix = new Vector2(1f, -1f);
	private readonly Vector2 targetPos = new Vector2(0, -120);

	/// <summary>
	/// Set in CreateShadow; the static coroutines need it and reach the exported nodes only through
	/// it.
	/// </summary>
	private static Fountain instance;
	/// <summary>
	/// Advanced only by FountainCloseHardMode and never reset; SoulDance divides it by 400 to move
	/// the dance centre.
	/// </summary>
	private float soulDanceTime;
	private float soulDanceSpeed = 1f;

	private Sprite2D[] partyShadow;
	private Entity[] partyEntities;

	public override void _Ready()
	{
		// instance is not assigned until this deferred call runs, so the static entry points
		// depend on it having run.
		CallDeferred(MethodName.CreateShadow);
		DWMenu.SetSoul(soul);
		soul.Visible = false;
	}
	private void CreateShadow()
	{
		instance = this;

		partyEntities = Party.GetPartyEntities(false);

		partyShadow = new Sprite2D[partyEntities.Length];
		for (int i = 0; i < partyShadow.Length; i++)
		{
			// FlipV with a 3x vertical scale mirrors and stretches the sprite, black SelfModulate
			// and ZIndex -1 draw it as a dark reflection behind, and RegionEnabled lets _Process
			// copy the source atlas rect.
			Node2D shadow = new Sprite2D()
			{
				FlipV = true,
				Scale = new Vector2(1, 3),
				Modulate = Main.colorTransparent,
				SelfModulate = Main.colorBlack,
				ZIndex = -1,
				RegionEnabled = true
			};
			// Parented to the room rather than the fountain; _Process sets its position in global
			// coordinates every frame.
			Room.current.AddChild(shadow);
			partyShadow[i] = (Sprite2D)shadow;
		}
	}
	public override void _Process(double delta)
	{
		for (int i = 0; i < partyShadow.Length; i++)
		{
			// The two arrays are indexed in parallel, so party changes made after CreateShadow are
			// not reflected here.
			partyShadow[i].GlobalPosition = partyEntities[i].GlobalPosition;
			partyShadow[i].Texture = partyEntities[i].sprite.Texture;
			partyShadow[i].RegionRect = partyEntities[i].sprite.RegionRect;
			partyShadow[i].FlipH = partyEntities[i].sprite.FlipH;
			partyShadow[i].Offset = partyEntities[i].sprite.Offset * offsetFix;
		}
	}

	#region StartEvent

	/// <summary>
	/// For each active slot i, places that member's entity 100 pixels below partyPos[i], starts the
	/// front walk and returns the start positions in slot order; partyPos needs at least as many
	/// entries as activeParty.
	/// </summary>
	private static Vector2[] SetPartyPos()
	{
		var positions = new System.Collections.Generic.List<Vector2>();
		Party.UpdateFollowerEntities();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			Party.party[SaveFile.current.activeParty[i]].oEntity.GlobalPosition = instance.partyPos[i].GlobalPosition + Vector2.Down * 100;
			Party.party[SaveFile.current.activeParty[i]].oEntity.anim.Play(instance.moveFront);
			positions.Add(Party.party[SaveFile.current.activeParty[i]].oEntity.GlobalPosition);
		}
		return positions.ToArray();
	}
	private static IEnumerator MoveParty(Vector2[] startPositions)
	{
		float time = 0f;
		float max = 250;
		// Running to max + 1 lets the final frames reach the slot positions before the walk
		// animations are stopped.
		while (time <= max + 1)
		{
			for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
			{
				Party.party[SaveFile.current.activeParty[i]].oEntity.GlobalPosition = startPositions[i].Lerp(instance.partyPos[i].GlobalPosition, time / max);
			}
			yield return null;
			time += Main.deltaTime;
		}
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			Party.party[SaveFile.current.activeParty[i]].oEntity.anim.Stop();
		}
	}
	private static IEnumerator Transition(bool skipFirst = false, bool doMusic = true)
	{
		Audio.ChangeMusic();
		// ChujinDW passes true because it has already faded to black itself before removing a
		// party member.
		if (!skipFirst)
		{
			CameraController.Transition(Main.colorClearB);
			yield return null;
			yield return CameraController.WaitTransition(Main.colorBlack, 30);
		}
		// The room loads under black, then fades in over 120 while the party walks up.
		Room.LoadRoom(Room.IDs.FountainRoom, true);
		yield return null;

		CameraController.Transition(Main.colorClearB, 120);

		// When doMusic is false, the music is changed again with no arguments instead of starting
		// the room's track.
		if (doMusic) Room.current.DoMusic();
		else Audio.ChangeMusic();

		yield return MoveParty(SetPartyPos());
		yield return Coroutine.Wait(60);
	}
	private static IEnumerator ColeMoveToPos()
	{
		Player.entity.anim.Play();
		for (float i = 0, max = 180; i < max; i += Main.deltaTime)
		{
			// Moves from slot 0 to slot 3; the loop exits before i reaches 180, so the last
			// position set is just short of partyPos[3].
			Player.entity.GlobalPosition = instance.partyPos[0].GlobalPosition.Lerp(instance.partyPos[3].GlobalPosition, i / max);
			yield return null;
		}
		Player.entity.anim.Stop();
		yield return Coroutine.Wait(60);
	}

	public static IEnumerator SchoolDW()
	{
		yield return Transition();

		yield return TextSystem.Routine("SchoolFountainDiag");
		yield return ColeMoveToPos();
		yield return TextSystem.Routine("FountainSoul");

		if (SaveFile.HasFlag(SaveFile.Flags.HardMode)) yield return instance.SchoolDWHardMode();
		else yield return instance.FountainClose();

		// Items are converted after sealing, then the closet room loads and its follow-up event
		// becomes Main.inEvent.
		DarkWorldTransition.ConvertItemsToLW();
		Room.LoadRoom(Room.IDs.SchoolCloset, true);
		yield return null;

		Main.inEvent = Coroutine.Start(LWDay1Events.ClosetPostDWEvent());
	}
	private IEnumerator SchoolDWHardMode()
	{
		// Takes the first follower as kris.
		Entity kris = Player.instance.followers[0];
		Audio.ChangeMusic(null, 3);
		yield return Coroutine.Wait(120);
		yield return TextSystem.Routine("SchoolDWHardMode1");
		yield return HardModePosition();
		yield return Coroutine.Wait(60);
		kris.ShakeAnimChange(holdHands, 10, 1, "snd_wing_ch1.wav");
		kris.sprite.FlipH = false;
		yield return Coroutine.Wait(60);
		yield return TextSystem.Routine("SchoolDWHardMode2");
		yield return Coroutine.Wait(60);
		Player.entity.ShakeAnimChange(holdHands, 10, 1, "snd_wing_ch1.wav");
		yield return Coroutine.Wait(60);
		yield return TextSystem.Routine("FountainSoulHardMode");
		yield return FountainCloseHardMode(true);
	}
	/// <summary>
	/// The holdHands parameter hides the field, so the hand-hold animation name below is read
	/// through instance.holdHands.
	/// </summary>
	private IEnumerator HardModePosition(bool holdHands = false)
	{
		Entity kris = Player.instance.followers[0];
		kris.anim.Play();
		Player.entity.anim.Play(holdHands ? moveFront : moveSide);
		var positions = Party.GetPositions();
		for (float i = 0, max = 120; i <= max + 1; i += Main.deltaTime)
		{
			// Clamped so the extra frame past max cannot extrapolate beyond hardModePos.
			float progress = Mathf.Min(i / max, 1);
			Player.entity.GlobalPosition = positions[0].Lerp(hardModePos[0].GlobalPosition, progress);
			kris.GlobalPosition = positions[1].Lerp(hardModePos[1].GlobalPosition, progress);
			yield return null;
		}
		// Playing and then stopping leaves the player frozen on the side-walk pose.
		Player.entity.anim.Play(moveSide);
		Player.entity.anim.Stop();
		kris.ForceAnim(moveSide);
		kris.anim.Stop();
		kris.sprite.FlipH = true;
		yield return Coroutine.Wait(30);

		if (holdHands)
		{
			yield return Coroutine.Wait(30);
			Player.entity.ShakeAnimChange(instance.holdHands, 10, 1, "snd_wing_ch1.wav");
			kris.ShakeAnimChange(instance.holdHands, 10, 1);
			kris.sprite.FlipH = false;
			yield return Coroutine.Wait(60);
		}
	}

	public static IEnumerator ChujinDW()
	{
		yield return CameraController.WaitTransition(Main.colorBlack, 60);
		// The party member in slot 2 is removed while the screen is black.
		Party.Remove(2, true);
		yield return null;

		yield return Transition(true, !SaveFile.HasFlag(SaveFile.Flags.KanaAltRouteCh2));

		yield return TextSystem.Routine(SaveFile.HasFlag(SaveFile.Flags.KanaAltRouteCh2) ? "ChujinDWFountainAlt" : "ChujinDWFountain");

		if (!SaveFile.HasFlag(SaveFile.Flags.HardMode))
		{
			yield return ColeMoveToPos();
			yield return TextSystem.Routine("FountainSoul");
			yield return instance.FountainClose(!SaveFile.HasFlag(SaveFile.Flags.KanaAltRouteCh2));
		}
		else
		{
			yield return instance.HardModePosition(true);

			yield return TextSystem.Routine("FountainSoulHardMode");
			yield return instance.FountainCloseHardMode(false);
		}

		DarkWorldTransition.ConvertItemsToLW();
		Main.inEvent = Coroutine.Start(LWDay2Events.ReturnFromDungeonWithD());
	}
	#endregion

	#region Fountain

	private IEnumerator FountainCloseHardMode(bool first)
	{
		Entity kris = Player.instance.followers[0];
		Audio.ChangeMusic(Room.current.music[1]);

		// The light is reparented under the fountain, drawn above everything at ZIndex 1500 and
		// placed at targetPos, where the souls converge.
		lightAnim.Reparent(this);
		lightAnim.ZIndex = 1500;
		lightAnim.TopLevel = true;
		lightAnim.GlobalPosition = targetPos;

		soul.GlobalPosition = Player.entity.GlobalPosition + Vector2.Up * 16f;
		kSoul.GlobalPosition = kris.GlobalPosition + Vector2.Up * 16f;
		soul.Visible = true;

		DoubleSoulPulse();
		Audio.PlaySound("snd_great_shine.ogg", 1f, 0.9f);

		yield return Coroutine.Wait(60);

		// The dance keeps running until it is stopped after EndFountainAnim.
		var dance = Coroutine.Start(SoulDance());

		float time = 0;
		float max = 400;
		while (time < max)
		{
			// soulDanceTime grows at the same rate as time, so the dance centre reaches targetPos
			// as the 400 loop ends.
			soulDanceTime += Main.deltaTime;
			yield return null;
			time += Main.deltaTime;
		}

		colors.Pause();
		// max and time swap roles here: max counts up and time holds the limit of 150.
		max = 0;
		time = 150;
		while (max < time)
		{
			// Rotation speeds up from 1 to 10, while the other values ease by deltaTime * 0.025
			// each frame toward zero speed and white, without reaching them exactly.
			soulDanceSpeed = Mathf.Lerp(1, 10, max / time);
			mainAnim.SpeedScale = Mathf.Lerp(mainAnim.SpeedScale, 0, Main.deltaTime * 0.025f);
			scrolling.SpeedScale = Mathf.Lerp(scrolling.SpeedScale, 0, Main.deltaTime * 0.025f);
			Room.current.Modulate = Room.current.Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.025f);
			yield return null;

			max += Main.deltaTime;
		}
		yield return Coroutine.Wait(50);
		DoubleSoulPulse();
		yield return EndFountainAnim();
		Coroutine.Stop(dance, true);

		// Counts each hard-mode close.
		SaveFile.current.values[SaveFile.kanakoCounter]++;
	}
	private void DoubleSoulPulse()
	{
		((Node2D)Main.Particle("SoulPulseBig", Vector2.Zero, null, soul, true)).Scale *= 1.5f;
		// kSoul's pulse is recoloured white and rotated 180 degrees, so it differs from soul's.
		var kPulse = (Node2D)Main.Particle("SoulPulseBig", Vector2.Zero, null, kSoul, true);
		kPulse.Scale *= 1.5f;
		kPulse.Modulate = Main.colorWhite;
		kPulse.RotationDegrees = 180f;
	}
	/// <summary>
	/// The two souls sit at opposite ends of a 10-pixel arm that rotates by danceT degrees around a
	/// moving centre; each frame they move 0.15 * deltaTime of the way toward their targets instead
	/// of snapping.
	/// </summary>
	private IEnumerator SoulDance()
	{
		float danceT = 0f;
		// The X is 0, so the centre starts at world x 0 at the soul's starting height.
		Vector2 start = new(0, soul.GlobalPosition.Y);
		Vector2 radius = Vector2.Right * 10f;
		while (true)
		{
			Vector2 centre = start.Lerp(targetPos, soulDanceTime / 400);
			var arm = radius.Rotated(Mathf.DegToRad(danceT));
			float spd = Main.deltaTime * 0.15f;
			soul.GlobalPosition = soul.GlobalPosition.Lerp(centre + arm, spd);
			kSoul.GlobalPosition = kSoul.GlobalPosition.Lerp(centre - arm, spd);
			danceT += Main.deltaTime * soulDanceSpeed;
			yield return null;
		}
	}
	private IEnumerator FountainClose(bool doFanfare = true)
	{
		// Without the fanfare, the current music keeps playing.
		if (doFanfare)
		{
			Audio.ChangeMusic(Room.current.music[1]);
		}

		soul.GlobalPosition = Player.entity.GlobalPosition + Vector2.Up * 16f;
		soul.Visible = true;

		((Node2D)Main.Particle("SoulPulseBig", Vector2.Zero, null, soul, true)).Scale *= 1.5f;
		Audio.PlaySound("snd_great_shine.ogg", 1f, 1f);

		yield return Coroutine.Wait(60);

		Vector2 start = soul.GlobalPosition;

		float time = 0;
		float max = 400;
		while (time < max)
		{
			// Here the soul moves in a straight line; the hard mode uses SoulDance instead.
			soul.GlobalPosition = start.Lerp(targetPos, time / max);
			yield return null;
			time += Main.deltaTime;
		}

		colors.Pause();
		max = 0;
		time = 150;
		while (max < time)
		{
			mainAnim.SpeedScale = Mathf.Lerp(mainAnim.SpeedScale, 0, Main.deltaTime * 0.025f);
			scrolling.SpeedScale = Mathf.Lerp(scrolling.SpeedScale, 0, Main.deltaTime * 0.025f);
			Room.current.Modulate = Room.current.Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.025f);
			yield return null;

			max += Main.deltaTime;
		}
		yield return Coroutine.Wait(50);
		((Node2D)Main.Particle("SoulPulseBig", Vector2.Zero, null, soul, true)).Scale *= 1.5f;
		yield return EndFountainAnim();
	}
	private IEnumerator EndFountainAnim()
	{
		Audio.PlaySound("snd_revival.ogg", 1f, 1f);
		soulAnim.Play("Soul");
		yield return Coroutine.Wait(100);
		// The current colours are captured so that each fade starts from what the soul shows now;
		// kSoul fades even where it was never shown.
		Color soulColor = soul.SelfModulate;
		Color kSoulColor = kSoul.SelfModulate;
		for (float i = 0, max = 160; i < max; i += Main.deltaTime)
		{
			soul.SelfModulate = soulColor.Lerp(Main.colorClear, i / max);
			kSoul.SelfModulate = kSoulColor.Lerp(Main.colorClear, i / max);
			yield return null;
		}
		// Once IsInDW is cleared, follower entities are refreshed before each active member gets
		// the bonus, one LV and a cleared animMod.
		SaveFile.current.flags.Remove(SaveFile.Flags.IsInDW);

		Party.UpdateFollowerEntities();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			Party.party[SaveFile.current.activeParty[i]].AddBonus(false, 5, 10, 5);
			Party.party[SaveFile.current.activeParty[i]].LV++;
			Party.party[SaveFile.current.activeParty[i]].oEntity.animMod = Entity.AnimMods.None;
		}

		Party.LookAt(Vector2.Down);

		// This ends on black; both callers then load or start the next light-world scene under it.
		yield return CameraController.WaitTransition(Main.colorBlack, 300);
		yield return Coroutine.Wait(60);
	}
	#endregion
}
