using Godot;
using System.Collections.Generic;

/// <summary>
/// The player's settings: Settings.SaveSettings writes them as JSON to user://Settings.dat and
/// Settings.LoadSettings reads them back. A new file holds the defaults a first start runs with.
/// </summary>
public class SettingsFile
{
	/// <summary>
	/// Keys that the rebinding in Settings accepts; any other key is refused with an error sound.
	/// </summary>
	public static readonly HashSet<Key> allowed =
	[
		Key.A, Key.B, Key.C, Key.D, Key.E, Key.F, Key.G, Key.H, Key.I, Key.J, Key.K, Key.L, Key.M,
		Key.N, Key.O, Key.P, Key.Q, Key.R, Key.S, Key.T, Key.U, Key.V, Key.W, Key.X, Key.Y, Key.Z,
		Key.Key0, Key.Key1, Key.Key2, Key.Key3, Key.Key4, Key.Key5, Key.Key6, Key.Key7, Key.Key8, Key.Key9,
		Key.Up, Key.Down, Key.Left, Key.Right, Key.Space, Key.Enter, Key.Shift, Key.Ctrl, Key.Alt,
		Key.Tab, Key.Backspace
	];

	public int musVol = 100;
	public int sfxVol = 100;
	public bool run;
	public bool autoFire;
	public int fullscreen;
	public int fpsMode;
	/// <summary>
	/// One key per action of Main.keys, in the same order: Up, Down, Left, Right, Confirm, Cancel,
	/// Menu, FastForward; the same bindings as project.godot.
	/// </summary>
	public Key[] keys = [Key.Up, Key.Down, Key.Left, Key.Right, Key.Z, Key.X, Key.C, Key.Tab];
	public string lang = "EnUS";
	public int unlocked;
}
