/*
 * Runs a quiz on the battle board. _Ready picks one of twelve questions, builds the prompt from
 * lines of a text file, shuffles the option labels, fills them (index 0 always gets the right
 * answer) and links each label's Area2D to a touch handler. _Process then steps a state machine.
 * States 0 and 1 show the question. State 2 waits for the soul to touch an option or for the time
 * bar to run out. State 3 rewards a right answer. States 4 and 5 clear the quiz and then release
 * the punishment bullets. The touch handlers move the state through Picked and Wrong.
 */
using Godot;
using System;
using System.Linq;

public partial class HonvichQuiz : Node2D
{
	[Export] AudioStream quizStart, quizRight, quizError, bell;
	[Export] RichTextLabel label;
	[Export] RichTextLabel[] options;
	[Export] BulletGenerator punishment;

	readonly StringName metaID = "ID";
	readonly Vector2 boardSize = new(100, 60);
	readonly Vector2 boardPos = new(-50, -20);

	Entity entity;
	BattleActBar actBar;

	const byte maxQuestion = 12, questionStart = 5;
	int correctAnswer, state = 0, kGuess;
	bool correct = false;
	int questionID;
	float cd = 0;
	string[] lines;

	int[] math;

	public override void _Ready()
	{
		Audio.PlaySound(quizStart);

		lines = FileAccess.Open(Texts.textFolder + "HonvichQuiz.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');

		// RandRange is inclusive here, so this gives IDs 0 to 11.
		questionID = GD.RandRange(1, maxQuestion) - 1;

		// Picks one category line per three questions, so question 7 uses lines[2] in place of "@"
		// in the template line.
		label.Text = lines[questionStart - 1].Replace("@", lines[Mathf.FloorToInt(questionID / 3f)]) + "\n";


		// Only questions 0 to 2 (sum, product, difference) use these operands, and math[2] holds
		// the answer.
		math = new int[3];
		if (questionID == 0)
		{
			math[0] = GD.RandRange(1, 10);
			math[1] = GD.RandRange(1, 10);
			math[2] = math[0] + math[1];
		}
		else if (questionID == 1)
		{
			math[0] = GD.RandRange(1, 9);
			math[1] = GD.RandRange(0, 9);
			math[2] = math[0] * math[1];
		}
		else if (questionID == 2)
		{
			math[0] = GD.RandRange(10, 20);
			math[1] = GD.RandRange(0, 10);
			math[2] = math[0] - math[1];
		}

		// Shuffling changes which label shows which text, while the fill loop still writes the
		// right answer at index 0.
		options = options.OrderBy(x => Guid.NewGuid()).ToArray();

		for (int e = 0; e < options.Length; e++)
		{
			options[e].Visible = false;
			string str = null;
			// Wrong answers are offset by -2, +4 and -6 from the answer, so a sum of 9 gives 9, 7,
			// 13 and 3.
			if (questionID != 3 && questionID != 4 && questionID != 5 && questionID != 6 && questionID != 7 && questionID != 8 && questionID != 9 && questionID != 10 && questionID != 11)
				str = (math[2] + e * (e % 2 == 0 ? 2 : -2)).ToString();
			else if (questionID == 3)
				str = lines[17 + e];
			else if (questionID == 4)
				str = lines[21 + e];
			else if (questionID == 5)
				str = lines[39 + e];
			else if (questionID == 6)
			{
				if (e == 0) str = SaveFile.current.values[18].ToString();
				else if (e == 1) str = (SaveFile.current.values[18] + GD.RandRange(2, 3)).ToString();
				else if (e == 2) str = (SaveFile.current.values[18] + 1).ToString();
				else if (e == 3) str = (SaveFile.current.values[18] - 1).ToString();
			}
			else if (questionID == 7)
			{
				if (e == 0) str = "18";
				else if (e == 1) str = "9";
				else if (e == 2) str = "22";
				else if (e == 3) str = "11";
			}
			else if (questionID == 8)
				str = lines[47 + e];
			else if (questionID == 9)
				str = lines[35 + e];
			else if (questionID == 10)
				str = lines[43 + e];
			else if (questionID == 11)
				str = lines[25 + e];
			options[e].Text = str;

			// The stored ID matches the fill index, so meta 0 marks the correct label.
			options[e].SetMeta(metaID, e);

			if (e == 0)
				options[e].GetChild<Area2D>(0).BodyEntered += Touch1;
			if (e == 1)
				options[e].GetChild<Area2D>(0).BodyEntered += Touch2;
			if (e == 2)
				options[e].GetChild<Area2D>(0).BodyEntered += Touch3;
			if (e == 3)
				options[e].GetChild<Area2D>(0).BodyEntered += Touch4;
		}
		entity = BattleDR.current.activeBoard.caller.entity;
	}

	public override void _Process(double delta)
	{
		// Holding the timer high keeps the board from ending until the quiz sets it.
		if (state != 5)
			BattleDR.current.activeBoard.timer = 99999;
		label.RotationDegrees = (float)GD.RandRange(-0.5, 0.5);
		switch (state)
		{
			//Preview
			case 0:
				BattleDR.current.soul.GlobalPosition = GlobalPosition;
				if (cd < 30)
				{
					// cd rises to 30 while the label shrinks from 1.3 to 1.
					cd += Main.deltaTime;
					label.Scale = Vector2.One * Mathf.Lerp(1.3f, 1, cd / 30);
					break;
				}
				// Adds the question text, and for arithmetic questions fills "@1" and "@2" with
				// the operands.
				label.Text += lines[questionStart + questionID];
				if (questionID < 3)
					label.Text = label.Text.Replace("@1", math[0].ToString()).Replace("@2", math[1].ToString());
				Audio.PlaySound(bell);
				state = 1;
				break;

			//Ask
			case 1:
				BattleDR.current.soul.GlobalPosition = GlobalPosition;
				// cd starts near 30 here and counts back to 0 before the options appear.
				if (cd > 0)
				{
					cd -= Main.deltaTime;
					break;
				}

				state = 2;
				foreach (var o in options)
					o.Visible = true;
				cd = 0;
				AddChild(actBar = GD.Load<PackedScene>("res://Objects/UI/SpActBar.tscn").Instantiate<BattleActBar>());
				actBar.Activate(0, 200);
				actBar.Position = new Vector2(0, 20);
				break;

			//User
			case 2:
				// Running out of time counts as a wrong answer.
				if (actBar.currentTime <= 0)
				{
					state = 4;
					Wrong();
				}
				break;
			case 3:
				if (cd < 60)
				{
					cd += Main.deltaTime;
					break;
				}
				// After 60 units of cd, the flag is recorded and setting the timer to 0 ends the
				// board.
				entity.battleData.internalFlags.Add("QuizRight");
				ProcessMode = ProcessModeEnum.Disabled;
				BattleDR.current.SetMesOverride(132);
				BattleDR.current.activeBoard.caller.defMod = new int[] { 2, -15 };
				BattleDR.current.activeBoard.timer = 0;
				break;
			//Lose
			case 4:
				if (cd < 60)
				{
					cd += Main.deltaTime;
					break;
				}
				label.Visible = false;
				foreach (var o in options)
					o.QueueFree();
				state = 5;
				actBar.QueueFree();
				// Sets the length of the punishment phase.
				BattleDR.current.activeBoard.timer = 300;
				break;
			case 5:
				// Turns the bullet generator on once after a short delay, while the board eases
				// toward its smaller size.
				if (cd < 5)
					cd += Main.deltaTime;
				else if (punishment.ProcessMode != ProcessModeEnum.Inherit)
					punishment.ProcessMode = ProcessModeEnum.Inherit;
				DWMenu.instance.bulletBoard.Size = DWMenu.instance.bulletBoard.Size.Lerp(boardSize, Main.deltaTime * 0.1f);
				DWMenu.instance.bulletBoard.Position = DWMenu.instance.bulletBoard.Position.Lerp(boardPos, Main.deltaTime * 0.1f);
				break;
		}
	}

	public override void _ExitTree()
	{

	}

	private void Picked(int id)
	{
		// Stops the bar so the countdown cannot also trigger Wrong.
		actBar.ProcessMode = ProcessModeEnum.Disabled;
		if (((int)options[id].GetMeta(metaID)) == 0)
		{
			Audio.PlaySound(quizRight);
			for (int e = 0; e < options.Length; e++)
				options[e].Modulate = ((int)options[e].GetMeta(metaID) == 0 ? Main.colorYellow : Main.colorGray);
			state = 3;
		}
		else
		{
			// Shows the right option in white and the picked one in red.
			for (int e = 0; e < options.Length; e++)
				if (((int)options[e].GetMeta(metaID)) == 0)
					options[e].Modulate = Main.colorWhite;
				else if (((int)options[e].GetMeta(metaID)) == id)
					options[e].Modulate = Main.colorRed;
				else
					options[e].Modulate = Main.colorGray;
			Wrong();
		}
		// Resets cd so states 3 and 4 each count 60 from zero.
		cd = 0;
	}

	private void Wrong()
	{
		Audio.PlaySound(quizError);
		state = 4;
		entity.anim.Play("Laugh");
		Coroutine.Start(HonvichBehavior.HonvichLaugh());
	}

	private void Touch1(Node other)
	{
		// The state check lets only the first touch count, since Picked leaves state 2.
		if (other == DWMenu.instance.soulBody && state == 2)
			Picked(0);
	}
	private void Touch2(Node other)
	{
		if (other == DWMenu.instance.soulBody && state == 2)
			Picked(1);
	}
	private void Touch3(Node other)
	{
		if (other == DWMenu.instance.soulBody && state == 2)
			Picked(2);
	}
	private void Touch4(Node other)
	{
		if (other == DWMenu.instance.soulBody && state == 2)
			Picked(3);
	}
}
