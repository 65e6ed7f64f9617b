/*
 * Plays an intro cutscene: the road fades in, the player walks forward through a small button menu
 * until an outlaw steps out, and choosing the first button then fires a shot and fades to black.
 * The Cutscene coroutine moves through phases by waiting on the state and steps fields, which
 * MenuInput changes. _Process calls MenuInput each frame while the cursor sprite is shown.
 * UpdateButtons places that cursor and swaps button textures for the current menu and option.
 * UpdateText restarts the typed dialogue, and TreeAnim moves the tree sprites to make each step
 * look like walking.
 */
using System.Collections;
using Godot;

public partial class IntroScene : Node2D
{
	[Export] private RichTextLabel text, call, hud;
	[Export] private Sprite2D[] options, gun, trees;
	[Export] private Sprite2D soul;
	[Export] private AnimatedSprite2D outlaw;
	[Export] private Control box;
	[Export] private Node2D optionBar, treeHolder;

	/// <summary>
	/// Index i is the plain texture of options[i] and i + 4 its highlighted texture.
	/// </summary>
	[Export] private Texture2D[] buttons;

	private string baseText;
	/// <summary>
	/// Menu 0 is the main button row and menu 2 the list under the second button. State 0 is before
	/// the outlaw appears, 1 after he appears, and 3 once the player draws.
	/// </summary>
	private int option, menu, state;
	private int steps;
	/// <summary>
	/// textDelay flips every frame while text is still typing, so one character appears every
	/// second frame.
	/// </summary>
	private bool textDelay, rand;
	private float callPulse;

	/// <summary>
	/// The running TreeAnim. Input is allowed only while this is null or done.
	/// </summary>
	private Coroutine busy;

	private string[] texts;

	private AudioStreamPlayer bleeps;

	public override void _EnterTree()
	{
		box.Modulate = Main.colorClear;
		treeHolder.Modulate = Main.colorClear;
		ZIndex = 1001;

		Coroutine.Start(Cutscene());

		bleeps = new() { Stream = TextSystem.defaultBleep2 };
		AddChild(bleeps);

		// The lines are split on newlines, and literal \n and \t in the file become real control
		// characters.
		texts = FileAccess.Open(Texts.textFolder + "Rooms/Intro.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
		for (int i = 0; i < texts.Length; i++)
		{
			texts[i] = texts[i].Replace("\\n", "\n").Replace("\\t", "\t");
		}

		call.Text = "[shake level=6 rate=7]" + texts[9];
		hud.Text = Texts.common[28].ToUpper() + "\t" + Texts.common[91] + "\t1\t\t\tHP [img=7 color=#ffff00]res://Sprites/Menus/Menu Sprites/HPBar3.tres[/img][img=7 color=#ffff00]res://Sprites/Menus/Menu Sprites/HPBar3.tres[/img] 20 / 20";
	}

	/// <summary>
	/// Cursor positions for the two main buttons, then for the two lines of the menu 2 list.
	/// </summary>
	private static readonly Vector2[] soulMainOpt = new Vector2[]
	{
		new(-142, 100), new(-63, 100)
	}, soulActSelec = new Vector2[]
	{
		new(-137, 15), new(-137, 33)
	};

	private static readonly AudioStream step = GD.Load<AudioStream >("res://Audio/Sounds/snd_step1.wav");

	/// <summary>
	/// Steps forward it takes before the outlaw comes out.
	/// </summary>
	private const int outlawSteps = 2;

	/// <summary>
	/// Types the text a character every other frame, makes the outlaw's call pulse and hands the
	/// menu to the player while the cursor shows and no step is playing.
	/// </summary>
	public override void _Process(double delta)
	{
		// Because of the && short-circuit, the toggle only runs while characters are still hidden.
		if (text.VisibleRatio < 1 && (textDelay = !textDelay))
		{
			text.VisibleCharacters++;
			bleeps.Play();
		}
		if (call.Visible)
		{
			callPulse += Main.deltaTime;
			// The sine is mapped to 0..1, so the colour swings between white and yellow about
			// every 63 deltaTime units.
			call.Modulate = Main.colorWhite.Lerp(Main.colorYellow, (Mathf.Sin(callPulse * 0.1f) + 1) / 2);
		}
		if (soul.Visible && busy?.done != false)
		{
			MenuInput();
		}
	}

	#region Coroutines
	/// <summary>
	/// The road fades in, the player walks until the outlaw steps out, and once the player draws
	/// on him the shot ends the scene in black.
	/// </summary>
	private IEnumerator Cutscene()
	{
		Deselect();
		call.Visible = false;
		outlaw.Visible = false;
		for (int i = 0; i < gun.Length; i++)
		{
			gun[i].Visible = false;
		}
		// Fades the box and trees in over 60 deltaTime units.
		for (float t = 0; t < 60; t += Main.deltaTime)
		{
			box.Modulate = treeHolder.Modulate = Main.colorClear.Lerp(Main.colorWhite, t / 60);
			yield return null;
		}
		box.Modulate = treeHolder.Modulate = Main.colorWhite;
		baseText = texts[0];
		UpdateButtons(true);

		// Waits for both outlawSteps steps and the end of the last walk animation, so the outlaw
		// never appears mid-walk.
		while (steps < outlawSteps || busy?.done == false)
		{
			yield return null;
		}
		state = 1;
		Audio.PlaySound("snd_weaponpull.wav");
		outlaw.Visible = true;
		outlaw.Play();
		call.Visible = true;
		baseText = texts[1];
		menu = 0;
		option = 0;
		UpdateButtons(true);

		// MenuInput sets state 3 when the first button is picked with the outlaw there.
		while (state != 3)
		{
			yield return null;
		}
		Deselect();
		text.Text = "";
		call.Visible = false;
		for (int i = 0; i < gun.Length; i++)
		{
			gun[i].Visible = true;
		}
		yield return Coroutine.Wait(30);
		Audio.PlaySound("snd_curtgunshot.ogg");
		yield return CameraController.WaitTransition(Main.colorBlack, 60);
		// The node frees itself only after the fade to black has finished.
		QueueFree();
	}

	private IEnumerator TreeAnim(int amt = 1, float time = 60, bool updateButtons = false)
	{
		for(int i = 0; i < amt; i++)
		{
			Audio.PlaySound(step, 1.5f);
			
			for (float t = 0; t < time; t += Main.deltaTime)
			{
				float eased = Mathf.SmoothStep(0, 1, t / time);

				// Only the first half is animated. Each tree moves to the previous tree's start
				// position and scale, so after every step the layout matches its start and the
				// walk can repeat.
				for (int j = 0; j < trees.Length / 2; j++)
				{
					if(j == 0)
					{
						trees[j].Position = new Vector2(-124, 1).Lerp(new Vector2(-221, 32), eased);
						trees[j].Scale = Vector2.One * Mathf.Lerp(2.153f, 3, eased);
					}
					else if( j == 1)
					{
						trees[j].Position = new Vector2(-81, -33).Lerp(new Vector2(-124, 1), eased);
						trees[j].Scale = Vector2.One * Mathf.Lerp(1.583f, 2.153f, eased);
					}else if (j == 2)
					{
						trees[j].Position = new Vector2(-58, -60).Lerp(new Vector2(-81, -33), eased);
						trees[j].Scale = Vector2.One * Mathf.Lerp(1.08f, 1.583f, eased);
					}else if (j == 3)
					{
						trees[j].Position = new Vector2(-78, -70).Lerp(new Vector2(-58, -60), eased);
					}
					// The second half mirrors the first across the vertical axis.
					trees[j + trees.Length / 2].Position = new Vector2(-trees[j].Position.X, trees[j].Position.Y);
					trees[j + trees.Length / 2].Scale = trees[j].Scale;
				}
				yield return null;
			}
			// Short pause between steps.
			for (float t = 0; t < 10; t += Main.deltaTime)
			{
				yield return null;
			}
		}

		if (updateButtons)
		{
			UpdateButtons(true);
		}
	}

	#endregion

	#region Functions
	private void MenuInput()
	{
		// Confirm during typing shows the full text and uses up the press.
		if(text.VisibleRatio < 1 && Input.IsActionJustPressed(Main.keys[(int)Texts.Controls.Confirm_2]))
		{
			text.VisibleCharacters = int.MaxValue;
			return;
		}

		switch (menu)
		{
			case 0:
				if (Input.IsActionJustPressed(Main.keys[(int)Texts.Controls.Confirm_2]))
				{
					if(option == 0)
					{
						if(state == 0)
						{
							baseText = texts[2];
							UpdateText();
						}
						else
						{
							// Ends Cutscene's wait loop.
							state = 3;
						}
					}
					else
					{
						option = 0;
						menu = 2;
					}
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);

					UpdateButtons();
				}
				else if (Input.IsActionJustPressed(Main.keys[(int)Texts.Controls.RightArrow_2]))
				{
					option = (int)Main.Repeat(option + 1, 2);
					UpdateButtons();
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				}
				else if (Input.IsActionJustPressed(Main.keys[(int)Texts.Controls.LeftArrow_2]))
				{
					option = (int)Main.Repeat(option - 1, 2);
					UpdateButtons();
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				}

				break;

			case 1:
				break;

			case 2:
				if (Input.IsActionJustPressed(Main.keys[(int)Texts.Controls.Confirm_2]))
				{
					Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
					// In the walk branch this stays as baseText, and the UpdateButtons(true) call
					// at the end of TreeAnim shows it.
					baseText = texts[3];
					if(state > 0)
					{
						soul.Visible = false;
						baseText = texts[4];

						UpdateText();
						menu = 0;
						option = 0;
						UpdateButtons();
					}
					else
					{
						if (option == 0)
						{
							text.Text = "";
							// Each pick plays three tree steps of 40 units each. Hiding the soul
							// stops input until TreeAnim shows it again.
							steps++;

							menu = 0;
							busy = Coroutine.Start(TreeAnim(3, 40, true));
							soul.Visible = false;
						}
						else
						{
							baseText = texts[5];

							UpdateText();
							menu = 0;
							UpdateButtons();
						}
					}
				}
				else if (Input.IsActionJustPressed(Main.keys[(int)Texts.Controls.DownArrow_2]) && state == 0)
				{
					option = (int)Main.Repeat(option + 1, 2);
					UpdateButtons();
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				}
				else if (Input.IsActionJustPressed(Main.keys[(int)Texts.Controls.UpArrow_2]) && state == 0)
				{
					option = (int)Main.Repeat(option - 1, 2);
					UpdateButtons();
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				}
				else if (Input.IsActionJustPressed(Main.keys[(int)Texts.Controls.ExitMenu]))
				{
					// Backing out puts the cursor on the button that opened the list.
					menu = 0;
					option = 1;
					UpdateButtons(true);
					Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
				}


		break;
		}
	}

	/// <summary>
	/// Hiding the soul also stops MenuInput from running.
	/// </summary>
	private void Deselect()
	{
		for(int i = 0; i < options.Length; i++)
		{
			options[i].Texture = buttons[i];
		}
		soul.Visible = false;
	}

	private void UpdateText()
	{
		text.Text = baseText;
		// VisibleRatio 0 restarts the typing done in _Process.
		text.VisibleRatio = 0;
	}

	private void UpdateButtons(bool updateText = false)
	{
		// Showing the soul turns menu input back on.
		soul.Visible = true;

		if (updateText) 
			UpdateText();

		if (menu == 0)
		{
			soul.Position = soulMainOpt[option];
			for (int i = 0; i < options.Length; i++)
			{
				options[i].Texture = buttons[i + (option == i ? 4 : 0)];
			}
		}
		else if (menu == 1)
		{
			soul.Position = soulActSelec[option];
		}
		else if (menu == 2)
		{
			soul.Position = soulActSelec[option];
			// The list is shown all at once instead of typed.
			text.VisibleCharacters = int.MaxValue;

			if(state == 0)
			{
				text.Text = "  " + texts[6] + "\n  " + texts[7];
			}
			else
			{
				text.Text = "  " + texts[8];
			}
		}
	}

	#endregion
}
