/*
 * A puzzle button that, when pressed outside a busy state, plays a sound, optionally starts a
 * dialogue coroutine, records a save flag, shakes the camera and frees a target node; on load, an
 * already-set flag frees the target at once.
 */
using Godot;
using System.Collections;

public partial class UnlockingButton : PuzzleButton
{
	[Export] Node2D targetToUnlock;
	[Export] private SaveFile.Flags flag = SaveFile.Flags.None;
	[Export] private string diag;
	[Export] private bool doShake = true;
	[Export] private AudioStream unlockSound = GD.Load<AudioStream>("res://Audio/Sounds/snd_impact_ch1.wav");

	public override void _Ready()
	{
		base._Ready();
		if (IsInstanceValid(targetToUnlock))
			if (flag != SaveFile.Flags.None && SaveFile.HasFlag(flag))
				targetToUnlock.QueueFree();
	}

	public override void Pressed()
	{
		base.Pressed();
		if (Main.isBusy)
			return;
		if (flag != SaveFile.Flags.None && SaveFile.HasFlag(flag))
			return;

		if (!IsInstanceValid(targetToUnlock))
		{
			// With no valid target, a press only goes on when the dialogue text is longer than two
			// characters.
			if (!(diag?.Length > 2))
				return;
		}

		if (unlockSound != null)
			Audio.PlaySound(unlockSound);
		if (diag?.Length > 2)
			Main.inEvent = Coroutine.Start(DiagEvent());
		if (flag != SaveFile.Flags.None)
			SaveFile.AddFlag(flag);
		if (doShake)
			CameraController.Shake(30f);
		if (IsInstanceValid(targetToUnlock))
			targetToUnlock.QueueFree();
	}

	private IEnumerator DiagEvent()
	{
		Party.StopMoving();
		// Waits 60 with a shake, otherwise 30.
		yield return Coroutine.Wait(doShake ? 60 : 30);
		yield return TextSystem.Routine(diag);
	}
}
