/*
 * Plays the optional player and shakes the camera when Sound is called, but only while on screen
 * (or with no notifier) and TextSystem.instance is hidden.
 */
using Godot;

public partial class AudioOnTouch : Node2D
{
	[Export]
	private AudioStreamPlayer player;
	[Export]
	private VisibleOnScreenNotifier2D screen;
	[Export]
	private float screenShake = 1, shakeTime = 20;
	
	public void Sound()
	{
		if (screen == null || screen.IsOnScreen())
		{
            if (!TextSystem.instance.Visible)
            {
				if (screenShake > 0) CameraController.Shake(shakeTime, screenShake);
				player?.Play();
            }
		}
    }
}
