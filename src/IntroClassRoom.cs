using System.Collections;
using Godot;
using static Godot.GD;

public partial class IntroClassRoom : Node2D, IEvent
{
	[Export] Entity kanako;
	[Export] Entity sadie;
	[Export] Entity gizmo;
	[Export] Sprite2D door;
	[Export] Node2D marker;

	/// <summary>
	/// Runs as a coroutine: each yield return null waits one frame, so steps that read state set by
	/// the previous step come after a yield.
	/// </summary>
	public static IEnumerator FirstEvent()
	{
		// The room must be loaded and a frame passed before music, player spawn or entities are
		// set up, or they attach to the old room.
		Room.LoadRoom(Room.IDs.SchoolMain, false);									//DeltaTarg Line 88
		yield return null;
		#region RoomCreationCode
		//Room Creation code update
		Room.current.DoMusic(-1);
		Party.SpawnNewPlayer(Entity.IDs.Clover, Vector2.Zero);
		yield return null;
		#endregion
		
		// Player.entity is read only after the spawn frame has passed; reading it earlier may give
		// the previous player.
		Entity cole = Player.entity;												//DeltaTarg Line 90
		Entity kanako = Room.NewEntity(Entity.IDs.Kanako, new Vector2(18, -4), false);	//DeltaTarg Line 94
		cole.GlobalPosition = new Vector2(-9, -4);									//DeltaTarg Line 92
		yield return null;

		cole.anim.Play("Jumped", -1, 1, false);										//DeltaTarg Line 98
		kanako.LookAt(cole.GlobalPosition, false, DiagonalMove.DownDir.None);
		yield return null;
		// Stopped one frame after Play so "Jumped" shows as a single held pose rather than a
		// running animation.
		cole.anim.Stop(false);

		CameraController.instance.cover.Visible = false;							//DeltaTarg Line 101
		CameraController.instance.shakeTime = 30;									//DeltaTarg Line 103

		TextSystem.GetText("KanakoIntro1");											//DeltaTarg Line 106
		// Blocks until the text box closes, so the scene waits on the player rather than on a
		// timer.
		while (TextSystem.instance.Visible == true) { yield return null; }

		Node exclaim = cole.Emoticon(Entity.Emoticons.Exclaim, false);				//DeltaTarg Line 109
		Audio.PlaySound("snd_b.wav", 1, 1, false);									//DeltaTarg Line 110
		// Waits for the emoticon node to free itself; if it never frees, the cutscene stalls here.
		while (IsInstanceValid(exclaim)) { yield return null; }						//DeltaTarg Line 111

		float timer = 0;															//DeltaTarg Line 114

		// Counts Main.deltaTime rather than frames, so 60 here is in the same units Main.deltaTime
		// accumulates per frame.
		while (timer < 60)															//DeltaTarg Line 114 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}
		
		cole.ShakeAnimChange("NorthIdle", 10, 1, "snd_wing_ch1.wav");				//DeltaTarg Line 117

		timer = 0;

		while (timer < 60)															//DeltaTarg Line 117 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}

		cole.LookAt(kanako.GlobalPosition, false, DiagonalMove.DownDir.None);		//DeltaTarg Line 120
		cole.Shake(5, -1);															//DeltaTarg Line 121
		Audio.PlaySound("snd_wing_ch1.wav", 1, 1, false);							//DeltaTarg Line 122
		cole.UpdateAnim(true);														//DeltaTarg Line 123

		timer = 0;																	//DeltaTarg Line 126

		while (timer < 60)															//DeltaTarg Line 126 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}

		TextSystem.GetText("KanakoIntro2");											//DeltaTarg Line 129
		while (TextSystem.instance.Visible == true) { yield return null; }

		timer = 0;																	//DeltaTarg Line 131

		while (timer < 60)															//DeltaTarg Line 131 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}

		TextSystem.GetText("KanakoIntro3");											//DeltaTarg Line 134
		while (TextSystem.instance.Visible == true) { yield return null; }

		timer = 0;																	//DeltaTarg Line 136

		while (timer < 60)															//DeltaTarg Line 136 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}
		kanako.direction = Entity.Direction.South;									//DeltaTarg Line 139
		kanako.UpdateAnim(true);													//DeltaTarg Line 140

		timer = 0;																	//DeltaTarg Line 142

		while (timer < 60)															//DeltaTarg Line 142 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}

		kanako.LookAt(cole.GlobalPosition, false, DiagonalMove.DownDir.None);		//DeltaTarg Line 145

		timer = 0;																	//DeltaTarg Line 147

		while (timer < 60)															//DeltaTarg Line 147 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}

		TextSystem.GetText("KanakoIntro4");											//DeltaTarg Line 151
		while (TextSystem.instance.Visible == true) { yield return null; }

		cole.LookAt(new Vector2(cole.GlobalPosition.X, cole.GlobalPosition.Y - 1), false, DiagonalMove.DownDir.None);	//DeltaTarg Line 157

		kanako.DoAutoMove((Vector2[])[new Vector2(18, -87), new Vector2(-86, -87), new Vector2(-86, -129)], 1, Entity.Animations.Walk, Entity.Animations.Idle);	//DeltaTarg Line 158

		// moving returns to null when the path ends; the door sound must wait for Kanako to reach
		// the door at (-86, -129).
		while (kanako.moving != null) { yield return null; }						//DeltaTarg Line 160

		Audio.PlaySound("snd_dooropen_ch1.wav", 1, 1, false);						//DeltaTarg Line 163

		timer = 0;																	//DeltaTarg Line 164

		while (timer < 30)															//DeltaTarg Line 164 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}

		Audio.PlaySound("snd_doorclose_ch1.wav", 1, 1, false);						//DeltaTarg Line 167
		// Freed only after the close sound, so she stays visible for the 30-unit pause between
		// open and close.
		kanako.QueueFree();															//DeltaTarg Line 168

		timer = 0;																	//DeltaTarg Line 169

		while (timer < 30)															//DeltaTarg Line 169 For Loop
		{
			yield return null;
			timer += Main.deltaTime;
		}

		cole.direction = Entity.Direction.South;									//DeltaTarg Line 171
		cole.UpdateAnim(true);														//DeltaTarg Line 172
		// Input is handed back only as the last step, after Cole faces south.
		Player.instance.canInput = true;											//DeltaTarg Line 173
	}

	/// <summary>
	/// In the corridor Sadie and Gizmo come out of the door to the marker, talk with Kanako and
	/// the player, and go back in.
	/// </summary>
	IEnumerator CorridorEvent()
	{
		yield return CameraController.Pan(marker.GlobalPosition, 0.75f);

		Audio.PlaySound("snd_dooropen_ch1.wav", 1, 1, false);
		door.Visible = false;
		Vector2 doorPos = sadie.GlobalPosition;
		sadie.DoAutoMove(marker.GlobalPosition, 1, Entity.Animations.Walk, Entity.Animations.Idle);
		yield return gizmo.WaitAutoMove(marker.GlobalPosition + Vector2.Right * 20, 1);
		while (sadie.moving != null) { yield return null; }
		sadie.LookAt(Player.entity.GlobalPosition, false, DiagonalMove.DownDir.None);
		gizmo.LookAt(Player.entity.GlobalPosition, false, DiagonalMove.DownDir.None);
		kanako.LookAt(sadie.GlobalPosition, false, DiagonalMove.DownDir.None);

		yield return TextSystem.Routine("IntroCorridor1");

		sadie.DoAutoMove(doorPos, 1, Entity.Animations.Walk, Entity.Animations.Idle);
		yield return gizmo.WaitAutoMove(doorPos, 1);
		while (sadie.moving != null) { yield return null; }
		sadie.QueueFree();
		gizmo.QueueFree();
		door.Visible = true;
		Audio.PlaySound("snd_doorclose_ch1.wav", 1, 1, false);

		yield return TextSystem.Routine("IntroCorridor2", kanako);
		yield return CommonEvents.EndRoutine();
	}

	public void StartCorridorEvent()
	{
		// Stops the player first so no walk carries into the corridor cutscene.
		Player.entity.StopMoving(Entity.Animations.None);
		Main.inEvent = Coroutine.Start(CorridorEvent(), null, false, false);
	}
}
