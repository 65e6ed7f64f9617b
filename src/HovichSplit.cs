/*
 * Runs a timed scissor-cut attack as a state machine stepped once per frame. The shared counter cd
 * counts up to each phase's constant and resets as state advances. The phases are: scissors slide
 * to the entity, the entity jumps, a cut line sways while warning sounds play, the board splits,
 * the entity jumps back while the scissors spin away, and finally falling page bullets spawn. The
 * board timer is pinned high until that last phase.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class HovichSplit : Node2D
{
	[Export] private SplitBoard board;
	[Export] private Node2D cutLine, scissor, bigSlash, honvichStart, scissorTarget, honvichJumpPos;
	[Export] private Control cutLineHolder;
	[Export] private PackedScene pagePrefab;
	[Export] private AudioStream scissorSound, grabSound, pageSound, pointSound, jumpSound;
	[Export] private AudioStreamPlayer warnSound;

	private int state = 0;
	private float cd, lineMove;

	private Entity entity;
	private Vector2 tempPos, startCutLinePos;

	const float scissorTime = 40f;
	const float jumpTime = 40f;
	const float aimTime = 60f, waitBeforeCut = 20f, shakeBeforeCut = 30f, splitTime = 40f;

	public override void _Ready()
	{
		// Hides the bullet board while this node exists; _ExitTree shows it again.
		Main.SetActive(DWMenu.instance.bulletBoard, false);
        entity = BattleDR.current.activeBoard.caller.entity;
        entity.Modulate = Main.colorWhite;
        cutLine.Visible = false;
        tempPos = scissor.GlobalPosition;
        entity.GlobalPosition = honvichStart.GlobalPosition;
        startCutLinePos = cutLineHolder.Position;
        // Random horizontal sway speed for the cut line, used only in state 3.
        lineMove = (float)GD.RandRange(0.2f, 0.4f);
	}

	public override void _Process(double delta)
	{
		// Holding the timer at 9999 keeps the board from running out before the bullet phase,
		// which sets it to 360.
		if (state < 8) BattleDR.current.activeBoard.timer = 9999f;
		if(state > 5)bigSlash.Modulate = bigSlash.Modulate.Lerp(Main.colorClear, Main.deltaTime * 0.1f);
        if(state >= 6)
        {
			// While more than 20 timer units remain, the split distance eases toward 20; after
			// that it eases toward 1.
			if(BattleDR.current.activeBoard.timer > waitBeforeCut)
			{
				board.distance = Mathf.Lerp(board.distance, waitBeforeCut, 0.1f * Main.deltaTime);
            }
			else
			{
                board.distance = Mathf.Lerp(board.distance, 1, 0.1f * Main.deltaTime);
            }
        }
		switch (state)
		{
			case 0:
				// cd / scissorTime runs from 0 to 1, so the scissors reach scissorTarget once 40
				// units have accumulated.
				scissor.GlobalPosition = tempPos.Lerp(scissorTarget.GlobalPosition, (cd / scissorTime));
				cd += Main.deltaTime;
				if (cd >= scissorTime) {
					state = 1;
					cd = 0;
					
					Audio.PlaySound(grabSound);
					entity.ShakeAnimChange("Scissors1", 10);
					scissor.Visible = false;

				}
			break;
			case 1:
				if(cd < shakeBeforeCut)
				{
					cd += Main.deltaTime;
				}
				else
				{
					state = 2;
					cd = 0;
					entity.anim.Play("Scissors2");
					Audio.PlaySound(jumpSound);
					// Bezier control point: the midpoint of the jump, lifted 150 pixels, giving an
					// arc.
					tempPos = honvichStart.GlobalPosition.Lerp(honvichJumpPos.GlobalPosition, 0.5f) + Vector2.Up * 150;
				}
			break;
			case 2:
				if(cd < jumpTime)
				{
					entity.GlobalPosition = Common.Beizier(honvichStart.GlobalPosition, tempPos, honvichJumpPos.GlobalPosition, cd / jumpTime);
					cd += Main.deltaTime;
				}
				else
				{
					cd = 0;
					state = 3;
					entity.Shake(aimTime, -1);
                }
			break;
			case 3:
				// Sways the line horizontally by up to 15 pixels and tilts it by up to 15 degrees,
				// so the cut angle depends on the frame it fires.
				cutLineHolder.Position = startCutLinePos + new Vector2(Common.SinOverTime(lineMove, 0f) * 15, 0);
				cutLine.RotationDegrees = Common.SinOverTime(0.1f, 0f) * 15;
				cutLine.Visible = true;
				if (!warnSound.Playing)
				{
					warnSound.Play();
				}
				if (cd < aimTime)
				{
					cd += Main.deltaTime;
				}
				else
				{
					state = 4;
					entity.Shake(waitBeforeCut, -1);
					cd = 0;
				}
			break;
			case 4:
				if(cd < waitBeforeCut)
				{
					cd += Main.deltaTime;
					// Replays the warning whenever the rounded counter is a multiple of 5. For
					// example, cd 4.6 rounds to 5, so the sound plays.
					if (Mathf.Round(cd) % 5 == 0)
					{
						warnSound.Play();
                    }
				}
				else
				{
                    entity.anim.Play("Scissors3");
					state = 5;
					bigSlash.GlobalPosition = cutLine.GlobalPosition;
					bigSlash.Visible = true;
					CameraController.Shake(shakeBeforeCut, 2);
					cutLine.Visible = false;
                    // Places the entity 20 pixels right of the cut line.
                    entity.GlobalPosition = new Vector2(cutLine.GlobalPosition.X + waitBeforeCut, entity.GlobalPosition.Y);
					Audio.PlaySound(scissorSound);
					// The split uses the line's current tilt and its X in this node's local space.
					board.DoSplit(cutLine.RotationDegrees, ToLocal(cutLine.GlobalPosition).X);
                }
			break;
			case 5:
				if(cd < shakeBeforeCut)
				{
					cd += Main.deltaTime;
				}
				else
				{
					state = 6;
					cd = 0;
				}
			break;
			case 6:
				if(cd < splitTime)
				{
					cd += Main.deltaTime;
				}
				else
				{
                    cd = 0;
                    state = 7;
					Audio.PlaySound(jumpSound);
					tempPos = honvichJumpPos.GlobalPosition + new Vector2(40, -10);
                    entity.anim.Play("Scissors4");
					scissor.Visible = true;
					// Starts the scissors 30 pixels above the entity. Their node processing is
					// disabled, so only the coroutine moves them.
					scissor.GlobalPosition = entity.GlobalPosition + Vector2.Up * shakeBeforeCut;
					scissor.ProcessMode = Node.ProcessModeEnum.Disabled;
					_ = Coroutine.Start(SpinScissor(), this);
				}
			break;
			case 7:
				if (cd < shakeBeforeCut)
				{
					entity.GlobalPosition = honvichJumpPos.GlobalPosition.Lerp(tempPos, Mathf.SmoothStep(0, 1, cd / shakeBeforeCut));
					cd += Main.deltaTime;
				}
				else
				{
					entity.ShakeAnimChange("PointDown", 10, sound: "snd_wing_ch1.wav");
					Audio.PlaySound(pointSound);
					state = 8;
					// Hands the board a finite timer; state 8 stops spawning once it drops below
					// 20.
					BattleDR.current.activeBoard.timer = 360f;
					cd = 0;
				}
			break;
			case 8:
				if (BattleDR.current.activeBoard.timer < waitBeforeCut) return;
				if(cd <= 0)
				{
					Audio.PlaySound(pageSound);
					// Waits a random 5 to 30 units before the next page. The return skips the
					// decrement on spawn frames.
					cd = GD.RandRange(5, 30);
					MoveAhead bullet = (MoveAhead) BattleDR.NewBullet(pagePrefab, new Vector2(GD.RandRange(-30, 30), -130), this);
					// Falls downward at speed 2, tilted up to 15 degrees either way.
					bullet.speed = Vector2.Down.Rotated(Mathf.DegToRad(GD.RandRange(-15, 15))) * 2; 
					bullet.GlobalRotationDegrees = 200;
					bullet.rotation = (float)GD.RandRange(-3d, 3d);
					return;
				}
				cd -= Main.deltaTime;
				break;
		}
	}
	private IEnumerator SpinScissor()
	{
		var start = scissor.GlobalPosition;
		// Over 80 units, the scissors arc 150 pixels high to the local point (200, -30) and turn 2
		// degrees per unit.
		var end = ToGlobal(new Vector2(200, -30));
		var apex = start.Lerp(end, 0.5f) + Vector2.Up * 150;
		for (float i = 0, j = 80; i < j; i += Main.deltaTime)
		{
			scissor.GlobalPosition = Common.Beizier(start, apex, end, i / j);
			scissor.GlobalRotationDegrees += 2 * Main.deltaTime;
			yield return null;
		}
	}
	public override void _ExitTree()
	{
		Main.SetActive(DWMenu.instance.bulletBoard, true);
	}
}
