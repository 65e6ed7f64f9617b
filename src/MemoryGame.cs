/*
 * Runs a pairs-matching card game. On ready it takes the first child of each child node as a card,
 * hides the board with Main.colorClear, and stores itself in the static instance. StartGame deals
 * a shuffled pair deck, fades the board in, waits, and then enables play with full lives. EndGame
 * stops play, stores the outcome in the static result, shows the win or lose dialogue until it
 * closes, swaps music, emits EndGameSignal, and fades the board out.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class MemoryGame : Node2D
{
	[Export] public string winDiag;
	[Export] public string loseDiag;
	[Export] AudioStream music;

	public MemGameCards last;
	public bool running;
	[Export] public int defaultLives = 5;
	public int lives;

	List<MemGameCards> cards = new();
	public List<int> flipped = [];

	public static bool result;
	public static MemoryGame instance;

	public const int max = 18;

	[Signal] public delegate void EndGameSignalEventHandler();

	public override void _Ready()
	{
		foreach (Node child in GetChildren())
		{
			// Card order follows the scene's child order, which decides which shuffled value each
			// card receives.
			cards.Add(child.GetChild<MemGameCards>(0));
		}

		Modulate = Main.colorClear;
		instance = this;
	}

	// Exactly 2 of each value
	static readonly int[] order = [
		1, 1,
		2, 2,
		3, 3,
		4, 4,
		5, 5,
		6, 6,
		7, 7,
		8, 8,
		9, 9,
	];

	public IEnumerator StartGame()
	{
		// Scramble order
		int[] shuffled = order.OrderBy(x => Guid.NewGuid()).ToArray();

		// Assign values to cards; a rematch also starts from face-down cards and an empty record.
		flipped.Clear();
		last = null;
		// If there are fewer than 18 cards, the extra values go unused. If there are more, the
		// extra cards keep their old ids.
		for (int i = 0; i < cards.Count && i < shuffled.Length; i++)
		{
			cards[i].id = shuffled[i];
			cards[i].flipped = false;
			cards[i].sprite.Frame = 0;
		}

		result = false;

		Tween tween = GetTree().CreateTween().SetParallel();
		tween.TweenProperty(this, "modulate", Colors.White, 2f);
		var task = Coroutine.Wait(150);

		// Any box still open is closed.
		if (TextSystem.instance.Visible) TextSystem.End();

		yield return task;

		// Lives reset on every start, so a rematch begins at defaultLives again.
		running = true;
		lives = defaultLives;
	}

	public IEnumerator EndGame(bool won)
	{
		running = false;

		string diag = won ? winDiag : loseDiag;
		result = won;

		TextSystem.GetText(diag);
		while (TextSystem.instance.Visible) yield return null;

		Audio.ChangeMusic(music);
		EmitSignal(SignalName.EndGameSignal);

		yield return Coroutine.Wait(60);

		Tween tween = GetTree().CreateTween().SetParallel();
		// Fades back to the same colour _Ready applied.
		tween.TweenProperty(this, "modulate", Main.colorClear, 0.5f);
		// The board stays in the room, hidden, for the rematches PenGuyEvents offers.
		yield return Coroutine.Wait(30);
	}
}
