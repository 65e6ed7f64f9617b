/*
 * Plays a theme when the player enters this area and no event is running. On leaving, it restores
 * music unless returnOnExit is off or the menu is visible.
 */
using Godot;

public partial class MusicChange : Area2D
{
	[Export] private AudioStream theme;
	[Export] private AudioStream exitTheme;
	[Export] private float transitionTime = 1;

	[Export] private bool returnOnExit = true;

	public override void _Ready()
	{
		BodyEntered += Trigger;
		BodyExited += Exit;
	}

	private void Trigger(Node other)
	{
		if(other == Player.entity && Main.inEvent == null)
		{
			Audio.ChangeMusic(theme, transitionTime);
		}
	}

	private void Exit(Node other)
	{
		if(other == Player.entity && returnOnExit && !DWMenu.instance.Visible)
		{
			// With no exit theme set, the current room chooses its own music.
			if(exitTheme != null)
			{
				Audio.ChangeMusic(exitTheme, transitionTime);
			}
			else
				Room.current.DoMusic();
		}
	}
}
