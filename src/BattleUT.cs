using Godot;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Light-world battle: one text box, FIGHT/ACT/MERCY buttons and the soul as the menu cursor.
/// Every party member picks a command, then the acts run one after another (ACTING) and the
/// attacks run together as shrinking rings (ATTACKING). The node comes from its scene: the exports
/// hold the box, the buttons, the HUDs and the spots the enemies stand on.
/// </summary>
public partial class BattleUT : Node2D
{
	public static BattleUT current;
	public enum State { MAIN, TARGET, ACTMENU, ACTING, ATTACKING, END }
	public State state;
	// Menu buttons in command order; option indexes them and selectedAction[0] stores it.
	const int fight = 0, act = 1, mercy = 2;
	const float rowHeight = 17;
	static readonly Vector2 listSoulOffset = new(8, 10);
	// An enemy's HP bar, shown for hpBarTime frames after each hit.
	static readonly Vector2 hpBarSize = new(100, 13);
	const float hpBarTime = 60;

	[Export] public RichTextLabel mainText;
	[Export] public Node2D soul;
	// FIGHT, ACT and MERCY, in that order.
	[Export] Sprite2D[] buttons;
	[Export] PartyHUDUT[] partyHUDs;
	[Export] Node2D[] enemySpots;
	[Export] public Godot.Collections.Array<Entity.IDs> enemyIDs;
	[Export] Sprite2D actionSprite;
	[Export] AudioStream music;

	public Coroutine busy;
	public List<Battlers> party = [];
	public List<Battlers> enemies = [];
	public int option;
	public int turns;
	int maxOption;
	int command;
	int currentActor;
	int lastMes;
	bool textSound;
	AudioStream owMusic;
	BattleDR.EndState result = BattleDR.EndState.None;
	List<Texts.BattleMes> messages;
	List<Acts.IDs> possibleActs = [];

	public override void _EnterTree()
	{
		current = this;
	}

	public override void _Ready()
	{
		Acts.instance ??= new Acts();
		BattleDR.LoadData();
		Player.instance.canInput = false;
		owMusic = Audio.music.Stream;
		if (music != null)
			Audio.ChangeMusic(music);
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			var member = Party.party[SaveFile.current.activeParty[i]];
			member.selectedAction = null;
			member.actTarget = null;
			party.Add(member);
		}
		for (int i = 0; i < partyHUDs.Length; i++)
		{
			partyHUDs[i].Visible = i < party.Count;
			if (i < party.Count)
				partyHUDs[i].linked = party[i];
		}
		for (int i = 0; i < enemyIDs.Count && i < enemySpots.Length; i++)
			NewEnemy(enemyIDs[i], enemySpots[i]);
		GetNextBattleText();
		ReturnToMain();
		UpdateSelectedButton();
	}

	void NewEnemy(Entity.IDs id, Node2D spot)
	{
		// The stored template is duplicated, as in BattleDR.NewEnemy, so the fight leaves
		// enemyData untouched.
		var enemy = (Battlers)BattleDR.enemyData[id].Duplicate(false);
		var entity = GD.Load<PackedScene>("res://Objects/Characters/" + (enemy.overrideEntity != Entity.IDs.None ? enemy.overrideEntity : id).ToString() + ".tscn").Instantiate<Entity>();
		spot.AddChild(entity);
		if (entity.trigger != null)
			entity.trigger.ProcessMode = ProcessModeEnum.Disabled;
		entity.CollisionLayer = 0;
		entity.CollisionMask = 0;
		entity.battleData = enemy;
		enemy.entity = entity;
		enemy.id = id;
		enemy.name = Texts.enemyNames[id];
		enemy.enemy = true;
		enemy.posID = enemies.Count;
		enemies.Add(enemy);
	}

	public override void _PhysicsProcess(double delta)
	{
		// Text types out one character per tick, as BattleDR.UpdateDiag does.
		if (mainText.VisibleRatio < 1)
		{
			mainText.VisibleCharacters++;
			if (textSound && !TextSystem.bleepPlayer.Playing)
				TextSystem.bleepPlayer.Play();
		}
		else if (textSound && TextSystem.bleepPlayer.Playing)
			TextSystem.bleepPlayer.Stop();
	}

	public override void _Process(double delta)
	{
		foreach (var enemy in enemies)
		{
			if (enemy.UThpBarTime > 0 && (enemy.UThpBarTime -= Main.deltaTime) <= 0)
				enemy.UTHPBar.Visible = false;
		}
		if (state > State.ACTMENU)
		{
			if (state == State.ATTACKING && Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
				HitNext();
			return;
		}
		partyHUDs[currentActor].Flash();
		if (busy?.done == false)
			return;
		if (Input.IsActionJustPressed(Main.keys[state == State.MAIN ? 2 : 0]))
			ChangeOption(-1);
		else if (Input.IsActionJustPressed(Main.keys[state == State.MAIN ? 3 : 1]))
			ChangeOption(1);
		else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
			Confirm();
		else if (Input.IsActionJustPressed(Main.keys[5]))
			Cancel();
	}

	void ChangeOption(int d)
	{
		option = (int)Main.Repeat(option + d, maxOption);
		Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
		if (state == State.MAIN)
			UpdateSelectedButton();
		else
			soul.GlobalPosition = mainText.GlobalPosition + listSoulOffset + Vector2.Down * rowHeight * option;
	}

	void Confirm()
	{
		var actor = party[currentActor];
		switch (state)
		{
			case State.MAIN:
				command = option;
				actor.selectedAction = [option, -1];
				ShowList(State.TARGET);
				break;
			case State.TARGET:
				actor.actTarget = enemies[option];
				if (actor.selectedAction[0] == act)
				{
					ShowList(State.ACTMENU);
					return;
				}
				if (actor.selectedAction[0] == mercy)
					actor.selectedAction = [act, (int)Acts.IDs.SpareLW];
				NextActor();
				break;
			case State.ACTMENU:
				actor.selectedAction[1] = (int)possibleActs[option];
				NextActor();
				break;
		}
	}

	void Cancel()
	{
		switch (state)
		{
			case State.MAIN:
				if (currentActor == 0)
					return;
				partyHUDs[currentActor].Update();
				currentActor--;
				party[currentActor].selectedAction = null;
				partyHUDs[currentActor].Update();
				break;
			case State.TARGET:
				// Back on the buttons, the cursor lands on the command that was being chosen.
				option = party[currentActor].selectedAction[0];
				party[currentActor].selectedAction = null;
				break;
			case State.ACTMENU:
				ShowList(State.TARGET);
				return;
		}
		state = State.MAIN;
		ShowTurnText();
		UpdateSelectedButton();
	}

	/// <summary>
	/// Writes the enemy list (TARGET) or the target's acts (ACTMENU) into the box and puts the soul
	/// on the first row.
	/// </summary>
	void ShowList(State list)
	{
		state = list;
		option = 0;
		string text = "";
		if (list == State.TARGET)
		{
			maxOption = enemies.Count;
			for (int i = 0; i < enemies.Count; i++)
				text += "\t* " + (enemies[i].CanSpare() ? "[color=yellow]" + enemies[i].name + "[/color]" : enemies[i].name) + "\n";
		}
		else
		{
			possibleActs = [.. party[currentActor].actTarget.acts];
			maxOption = possibleActs.Count;
			for (int i = 0; i < possibleActs.Count; i++)
				text += "\t* " + Texts.skills[possibleActs[i]].name + "\n";
		}
		SetText(text, null, true, false);
		for (int i = 0; i < buttons.Length; i++)
			buttons[i].SelfModulate = Main.colorWhite;
		soul.Visible = true;
		soul.GlobalPosition = mainText.GlobalPosition + listSoulOffset;
	}

	void NextActor()
	{
		partyHUDs[currentActor].Update();
		// The cursor goes back to the command just used.
		option = command;
		currentActor++;
		if (currentActor < party.Count)
		{
			state = State.MAIN;
			ShowTurnText();
			UpdateSelectedButton();
		}
		else
		{
			currentActor = 0;
			busy = Coroutine.Start(DoActions());
		}
	}

	/// <summary>
	/// Acts run first, each to its end; the attacks follow together. Spared and beaten enemies
	/// leave, and the battle ends once none is left.
	/// </summary>
	IEnumerator DoActions()
	{
		state = State.ACTING;
		soul.Visible = false;
		for (int i = 0; i < buttons.Length; i++)
			buttons[i].SelfModulate = Main.colorWhite;
		ClearText();
		for (int i = 0; i < party.Count; i++)
		{
			var member = party[i];
			if (member.selectedAction[0] != act || !enemies.Contains(member.actTarget))
				continue;
			var routine = Acts.DoActRoutine(((Acts.IDs)member.selectedAction[1]).ToString(), member.actTarget, [member]);
			while (!routine.done)
				yield return null;
			if (state == State.END)
				yield break;
			if (member.selectedAction[1] == (int)Acts.IDs.SpareLW && member.actTarget.CanSpare())
			{
				Audio.PlaySound("snd_spare_ch1.wav");
				member.actTarget.entity.Modulate = Main.colorTransparent;
				RemoveEnemy(member.actTarget, BattleDR.EndState.Spared);
			}
		}
		var attackers = party.Where(x => x.selectedAction[0] == fight).ToList();
		if (attackers.Count > 0 && enemies.Count > 0)
		{
			state = State.ATTACKING;
			var commands = new List<ActionCommandUT>();
			for (int i = 0; i < attackers.Count; i++)
			{
				if (!enemies.Contains(attackers[i].actTarget))
					attackers[i].actTarget = enemies[0];
				var ring = (Sprite2D)actionSprite.Duplicate();
				// Each ring shrinks at its own pace, so one press lands on one ring.
				var command = new ActionCommandUT { sprite = ring, linked = attackers[i], rate = 2 + i * 0.5f };
				command.AddChild(ring);
				AddChild(command);
				ring.GlobalPosition = attackers[i].actTarget.entity.GlobalPosition + attackers[i].actTarget.center;
				commands.Add(command);
			}
			while (commands.Exists(x => IsInstanceValid(x)))
				yield return null;
			if (state == State.END)
				yield break;
		}
		if (enemies.Count == 0)
		{
			busy = Coroutine.Start(EndBattle(result));
			yield break;
		}
		turns++;
		GetNextBattleText();
		yield return null;
		ReturnToMain();
		UpdateSelectedButton();
	}

	/// <summary>
	/// Confirm lands on the running ring closest to running out; the nearer its scale is to 1, the
	/// more damage.
	/// </summary>
	void HitNext()
	{
		ActionCommandUT command = null;
		foreach (var node in GetChildren())
		{
			if (node is ActionCommandUT c && c.ProcessMode != ProcessModeEnum.Disabled && c.timer > 0 && (command == null || c.timer < command.timer))
				command = c;
		}
		if (command == null)
			return;
		command.ProcessMode = ProcessModeEnum.Disabled;
		Damage(command.linked, command.linked.actTarget, 1 - Mathf.Min(Mathf.Abs(command.sprite.Scale.X - 1), 1));
		Coroutine.Start(Dissolve(command));
	}

	static IEnumerator Dissolve(ActionCommandUT command)
	{
		yield return command.Dissolve();
		command.QueueFree();
	}

	void Damage(Battlers attacker, Battlers target, float accuracy)
	{
		if (!enemies.Contains(target))
			return;
		// BattleDR's roll: ATK scaled by the hit and a random spread of damageRand, minus DEF.
		int damage = Mathf.Clamp(Mathf.RoundToInt(attacker.ATK * accuracy * (1 + Main.RandomRange(-BattleDR.damageRand, BattleDR.damageRand))) - target.DEF, 0, 999);
		target.UTHP = Mathf.Max(target.UTHP - damage, 0);
		ShowHPBar(target);
		Audio.PlaySound("snd_damage.wav");
		target.entity.Shake(20, 1);
		BattleDR.ShowFloatingText(damage.ToString(), target.entity.GlobalPosition + target.center, Main.instance.partyColors[attacker.internalID]);
		if (target.UTHP <= 0)
		{
			Coroutine.Start(BattleDR.KillAnim(target.entity));
			RemoveEnemy(target, BattleDR.EndState.Defeated);
		}
	}

	/// <summary>
	/// Made on the enemy's first hit: a dark back holding the green fill, UTHPBarBar, sized by
	/// UTHP of MAXUTHP and placed UTHPBAR_Offset from the enemy.
	/// </summary>
	static void ShowHPBar(Battlers target)
	{
		if (target.UTHPBar == null)
		{
			target.entity.AddChild(target.UTHPBar = new Node2D { Position = target.UTHPBAR_Offset, ZIndex = 10 });
			target.UTHPBar.AddChild(new ColorRect { Color = Main.colorDark, Size = hpBarSize });
			target.UTHPBar.AddChild(target.UTHPBarBar = new ColorRect { Color = Main.colorGreen, Size = hpBarSize });
		}
		target.UTHPBarBar.Size = new(hpBarSize.X * target.UTHP / target.MAXUTHP, hpBarSize.Y);
		target.UTHPBar.Visible = true;
		target.UThpBarTime = hpBarTime;
	}

	/// <summary>
	/// A ring ran out before Confirm: the attack misses its target.
	/// </summary>
	public void MissAttack(Battlers attacker)
	{
		var target = attacker.actTarget;
		BattleDR.ShowFloatingText(Texts.common[122], target.entity.GlobalPosition + target.center, Main.instance.partyColors[attacker.internalID]);
	}

	void RemoveEnemy(Battlers target, BattleDR.EndState how)
	{
		enemies.Remove(target);
		// The last enemy to leave decides how the battle ended.
		result = how;
	}

	/// <summary>
	/// Picks the box text for this turn from the enemies' lines, gated by BattleMes.CanDo on the
	/// turn count. Line 0 opens the battle and is the fallback.
	/// </summary>
	void GetNextBattleText()
	{
		if (messages == null)
		{
			messages = [];
			for (int i = 0; i < enemyIDs.Count; i++)
			{
				if (Texts.enemyMes.TryGetValue(enemyIDs[i], out var lines))
					messages.AddRange(lines);
			}
			if (messages.Count == 0)
				messages.Add(new Texts.BattleMes() { text = Texts.GetEnemyMes(105) });
		}
		var possibles = new List<int>();
		for (int i = 1; i < messages.Count && turns > 0; i++)
		{
			// The weight works as a repeat count in the pool, as in BattleDR.
			if (messages[i].CanDo())
				for (int j = 0; j < messages[i].weight; j++)
					possibles.Add(i);
		}
		lastMes = possibles.Count == 0 ? 0 : possibles[Main.RandomRange(0, possibles.Count - 1)];
	}

	void ShowTurnText()
	{
		maxOption = buttons.Length;
		SetText(messages[lastMes].text, null, false, true);
	}

	/// <summary>
	/// Back to the buttons for a new round of choices. The turn text is written a frame later, so
	/// a ClearText deferred by the act that called this does not wipe it.
	/// </summary>
	public void ReturnToMain()
	{
		state = State.MAIN;
		currentActor = 0;
		maxOption = buttons.Length;
		for (int i = 0; i < party.Count; i++)
		{
			party[i].selectedAction = null;
			party[i].actTarget = null;
			partyHUDs[i].Update();
		}
		soul.Visible = true;
		Coroutine.Start(TurnTextNextFrame());
	}

	IEnumerator TurnTextNextFrame()
	{
		yield return null;
		if (state == State.MAIN)
			ShowTurnText();
	}

	/// <summary>
	/// Lights the button under option and puts the soul on its left end.
	/// </summary>
	public void UpdateSelectedButton()
	{
		for (int i = 0; i < buttons.Length; i++)
			buttons[i].SelfModulate = i == option ? Main.colorYellow : Main.colorWhite;
		var rect = buttons[option].GetRect();
		soul.GlobalPosition = buttons[option].ToGlobal(rect.Position + new Vector2(listSoulOffset.X, rect.Size.Y / 2));
	}

	/// <summary>
	/// Shows text in the box. speaker picks the bleep as in TextSystem.AssignBleep; without instant
	/// the text types out, with sound it bleeps while typing.
	/// </summary>
	public void SetText(string text, string speaker, bool instant, bool sound)
	{
		mainText.Text = TextSystem.SetButtonString(text);
		mainText.VisibleRatio = instant ? 1 : 0;
		textSound = sound;
		if (sound)
		{
			float volume = 1;
			TextSystem.AssignBleep(speaker, ref volume);
		}
	}

	public void ClearText()
	{
		mainText.Text = "";
		mainText.VisibleRatio = 1;
		textSound = false;
		TextSystem.bleepPlayer.Stop();
	}

	/// <summary>
	/// Shows one line and waits for Confirm: the first press while it types shows it whole, the
	/// next ends it.
	/// </summary>
	public IEnumerator WaitText(string text, string speaker, bool sound)
	{
		SetText(text, speaker, false, sound);
		yield return null;
		while (true)
		{
			if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
			{
				if (mainText.VisibleRatio < 1)
					mainText.VisibleRatio = 1;
				else
					break;
			}
			yield return null;
		}
	}

	public IEnumerator EndBattle(BattleDR.EndState endState)
	{
		// Only the first call runs, as in BattleDR.EndBattle.
		if (state == State.END)
			yield break;
		state = State.END;
		BattleDR.lastResult = endState;
		soul.Visible = false;
		ClearText();
		Audio.ChangeMusic(owMusic);
		for (float i = 0; i < 20; i += Main.deltaTime)
		{
			Modulate = Main.colorWhite.Lerp(Main.colorClear, i / 20);
			yield return null;
		}
		for (int i = 0; i < party.Count; i++)
		{
			party[i].selectedAction = null;
			party[i].actTarget = null;
		}
		Player.instance.canInput = Main.inEvent == null || Main.inEvent.done;
		Main.instance.EmitSignal(Main.SignalName.BattleConcluded);
		current = null;
		QueueFree();
	}
}
