/*
 * DoNoise shakes the camera and plays the sound, but only when no notifier is set or the notifier
 * reports on-screen.
 */
using Godot;

public partial class Crusher : Node
{
    [Export] private VisibleOnScreenNotifier2D visibility;
    [Export] private AudioStream sound;
    [Export] private float shake = 1;
    [Export] private float shakeTime = 10;

    public void DoNoise()
    {
        if (visibility == null || visibility.IsOnScreen())
        {
            CameraController.Shake(shakeTime, shake);
            Audio.PlaySound(sound);
        }
    }
}
