/*
 * Keeps the spin attack's state. On ready it hides obj, stores half of the board timer and sets
 * weak once the first enemy's progress reaches 0.5. The Flip coroutine flashes obj dark three
 * times and then sets flip.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class PenniltonSpin : Node2D
{
	[Export] private Blank obj;
	[Export] private Node warning;
	[Export] private Area2D col;
	[Export] private AudioStream appear;
	[Export] private AudioStream spin;
	[Export] private AudioStream coinSound;
	[Export] private PackedScene coinPrefab;
	private float cd = 15;
	private float grow;
	private float spd;
	private float midTime;
	private float coinCD;
	private bool set;
	private bool flip;
	private bool weak;
	private Coroutine flipping;
	private List<PenniltonSimple.Coins> coins = new();

	public override void _Ready()
	{
		obj.Modulate = Main.colorClear;
		midTime = BattleDR.current.activeBoard.timer / 2;
		weak = BattleDR.current.enemies[0].GetProgress() >= 0.5f;
	}
	private IEnumerator Flip()
	{
		for (int a = 0; a < 3; a++)
		{
			Audio.PlaySound("snd_bombfall.wav");
			obj.Modulate = Main.colorDark;
			// Each dark flash lasts until 10 units of Main.deltaTime have added up, one frame per
			// yield.
			for (float b = 0; b < 10; b += Main.deltaTime)
			{
				yield return null;
			}
			obj.Modulate = Main.colorWhite;
		}
		flip = true;
	}
}
