/*
 * When the player's body enters the area, it emits Touched and starts a coroutine stored in
 * Main.inEvent. The coroutine fades to black, moves the player to the target and fades back, then
 * emits Loaded. A zone with camera limits saves the room's limits and active party in static
 * fields, then narrows the party to the current member. A zone without limits restores both.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class FakeLoadzone : Area2D
{
	[Signal] public delegate void TouchedEventHandler();
	[Signal] public delegate void LoadedEventHandler();

	[Export] private Node2D target;
	[Export] private Entity.Direction direction = Entity.Direction.None;
	[Export] private Vector2[] newCameraLimit;

	/// <summary>
	/// These are static so that a restoring zone can read what a splitting zone stored; a null
	/// ogLimit means no split is active.
	/// </summary>
	public static Vector2[] ogLimit;
	public static int[] party;

	public override void _Ready()
	{
		BodyEntered += OnTrigger;
	}

	private void OnTrigger(Node other)
	{
		if (other == Player.entity)
		{
			EmitSignal(SignalName.Touched);
			Main.inEvent = Coroutine.Start(LoadRoutine());
		}
	}

	private System.Collections.IEnumerator LoadRoutine()
	{
		Player.entity.StopMoving(Entity.Animations.Idle);
		yield return CameraController.WaitTransition(Main.colorBlack);
		yield return null;
		// An unset or empty limit array marks a zone that merges the party back.
		if (newCameraLimit == null || newCameraLimit.Length == 0)
		{
			Room.current.cameraLimit = ogLimit;
			// Merge the parties back
			SaveFile.current.activeParty = party.ToList();
			Player.instance.splitParty = false;
			ogLimit = null;
		}
		else if (ogLimit == null)
		{
			// Store the original region and then swap it for the new one
			ogLimit = Room.current.cameraLimit;
			Room.current.cameraLimit = newCameraLimit;
			
			// Split off the party
			party = SaveFile.current.activeParty.ToArray();
			// This id also indexes partyColors for the outline color.
			int id = (int) Party.GetIDFromEntity(Player.entity);
			SaveFile.current.activeParty = new List<int>{id};
			Player.instance.splitParty = true;
			
			// Visual indicator
			Player.entity.outlineColor = Main.instance.partyColors[id];
		}
		Player.entity.GlobalPosition = target.GlobalPosition;
		if(direction != Entity.Direction.None)
		{
			Player.entity.LookAt(direction);
		}

		// Center the camera immediately
		CameraController.instance.GlobalPosition = Player.entity.GlobalPosition;
		Room.current.DoMusic();
		yield return null;

		// Transition
		yield return CameraController.WaitTransition(Main.colorClearB);
		EmitSignal(SignalName.Loaded);
	}
}
