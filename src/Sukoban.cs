/*
 * Runs a crate-pushing puzzle. Start moves the puzzle's entity and crates back to their start
 * positions, pans the camera to the puzzle and hands control to the entity. While the static
 * instance is set and no event is running, _Process checks each frame for the cancel key and for
 * all buttons being active. When every button is active, it stops without a camera pan, may save a
 * flag and emits OnCompletion. Stop clears the instance, unlocks the menu and returns control to
 * the caller.
 */
using Godot;
using System;

public partial class Sukoban : Node2D
{
	[Export] private Entity entity;
	[Export] private CratePush[] crates;
	[Export] private PuzzleButton[] buttons;
	[Export]RichTextLabel help;
	[Export] SaveFile.Flags flag = SaveFile.Flags.NULL;
	[Export] StringName mapFlag = (StringName)"None";
	[Export]CapacitorShot entityFrom;
	[Export]bool noFlag;

	Vector2 startCam;
	Entity caller;
	public static Sukoban instance;
	
	[Signal] public delegate void OnCompletionEventHandler();

	public override void _Process(double delta)
	{
		// Takes the entity from entityFrom when the exported one is freed or unset.
		if (entityFrom != null && (!IsInstanceValid(entity) && IsInstanceValid(entityFrom.entity)))
			entity = entityFrom.entity;
		if (instance != null && Main.inEvent == null)
		{
			if(help?.Text.Length < 1)
				help.Text = TextSystem.SetButtonString($"[center][color=gray]{Texts.common[54]}");
			if (Input.IsActionJustPressed(Main.keys[6]))
			{
				Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				Stop();
				return;
			}
			if (buttons is PuzzleButton[] parr && parr.Length > 0)
			{
				for (int i = 0; i < buttons.Length; i++)
				{
					// One inactive button ends this frame's check, so completion needs every
					// button active in the same frame.
					if(!buttons[i].active)
						return;
				}
				Stop(false);


				// Only positive flag values are saved, and noFlag turns saving off.
				if ((int)flag > 0 && !noFlag)
					SaveFile.AddFlag(flag);
				EmitSignal(SignalName.OnCompletion);


			}
		}
	}
	public void Stop( bool panCamera = true)
	{
		instance = null;

		if (help != null)
			help.Text = "";
		 
		Vector2 camPos = CameraController.instance.GlobalPosition;
		CameraController.instance.follow = null;
		Player.instance.lockMenu = false;
		 
		// Falls back to lastEntity when Start never recorded a caller.
		if(caller is null)
            caller = Player.instance.lastEntity;
        if (panCamera)
            Main.inEvent = Coroutine.Start(CameraController.PanToObj(camPos, caller, 100, false, true, true));
        Player.AssumeControl(caller, false);
	}

	void Reset()
	{
		entity.GlobalPosition = entity.startPos;
		for (int i = 0; i < crates.Length; i++)
		{
			crates[i].GlobalPosition = crates[i].start;
		}
	}

	public void Start()
	{
		caller = Player.instance.controlling;
		
		// A solved puzzle, marked by a save flag or a room temp flag, only shows text and skips
		// setup.
		if (SaveFile.HasFlag(flag) || Room.current.tempFlags.Contains(mapFlag))
		{
			TextSystem.GetText("SukobanDone");
			return;
		}
		Reset();
		startCam = CameraController.instance.GlobalPosition;
		Party.StopMoving();
		if (Player.instance.controlling == Player.instance.baseEntity)
			Party.LookAt(Vector2.Up);
		else
			Player.instance.controlling.LookAt(Vector2.Up);
		// Setting instance turns on the per-frame checks in _Process.
		instance = this;
		Audio.PlaySound((StringName)"snd_puzzle_start.wav");

        CameraController.instance.follow = null;
		Player.instance.lockMenu = true;
		Main.inEvent = Coroutine.Start(CameraController.Pan(startCam, GlobalPosition, 100, false, 400));
        Player.AssumeControl(entity, false);
	}


}
