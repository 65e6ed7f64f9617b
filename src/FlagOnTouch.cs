/*
 * When the body the player controls enters this area, it sets the exported save flag and/or adds
 * the temp flag to the current room, then frees the area. If destroyOnTouch is off, the area
 * stays, and leaving it removes both flags again.
 */
using Godot;

public partial class FlagOnTouch : Area2D
{
	// Essential Variables
	[Export] private StringName tempFlag;
	[Export] private SaveFile.Flags saveFlag = SaveFile.Flags.None;
	[Export] private bool destroyOnTouch = true;

	public override void _EnterTree()
	{
		BodyEntered += Trigger;

		// Temp flags only
		if (!destroyOnTouch)
			BodyExited += TriggerExit;

		// Only used for the player
		Monitorable = false;
		Monitoring = true;
	}

	private void Trigger(Node other)
	{
		if (other == Player.instance.controlling)
		{
			if (saveFlag != SaveFile.Flags.None)
				SaveFile.AddFlag(saveFlag);

			if (tempFlag?.IsEmpty == false)
				Room.current.tempFlags.Add(tempFlag);

			if (destroyOnTouch)
				QueueFree();
		}
	}

	private void TriggerExit(Node other)
	{
		// Skips the removal once the area is queued for deletion, so freeing it does not undo the
		// flags.
		if (other == Player.instance.controlling && !IsQueuedForDeletion())
		{
			if (saveFlag != SaveFile.Flags.None)
				SaveFile.current.flags.Remove(saveFlag);

			if (tempFlag?.IsEmpty == false)
				Room.current.tempFlags.Remove(tempFlag);
		}
	}
}
