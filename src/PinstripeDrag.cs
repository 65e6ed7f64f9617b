/*
 * Keeps itself centred on the bullet board and, after a 30-unit intro wait, sends a bullet at the
 * board every 30 to 60 time units. Each bullet fades in beside the board, flies at it and, on
 * reaching the near wall, shoves the board 25 units in its flight direction.
 */
using Godot;
using System.Collections;

public partial class PinstripeDrag : Node2D
{
	[Export] PackedScene bulletPrefab;
	[Export] AudioStream bulletAppear;
	[Export] AudioStream bulletLaunch;
	[Export] AudioStream bulletHit;
	[Export] IBullet walls;

	private readonly Vector2 scale = new(3.2f, 1.5f);
	private float cd;

	private Coroutine pushing;
	private Coroutine intro;

	private Control board;
	private int amt;
	public override void _EnterTree()
	{
		board = DWMenu.instance.bulletBoard;
		intro = Coroutine.Start(Intro(), this);
	}
	
	IEnumerator Intro()
	{
		yield return Coroutine.Wait(30);
	}
	public override void _Process(double delta)
	{
		// Deferred, so the board's position is read at the end of the frame rather than
		// mid-process; it also runs during the intro, before the early return.
		CallDeferred(MethodName.SetPos);
		if (intro?.done == false) return;
		if (cd > 0f)
		{
			cd -= Main.deltaTime;
			return;
		}
		Audio.PlaySound(bulletAppear);
		
		bool left = GD.RandRange(0, 1) == 0;
		// A board already left of -90 gets a bullet from the left, which pushes it right, and the
		// reverse past 40, so repeated hits drift it back toward the middle.
		if (board.Position.X < -90f) left = true;
		else if (board.Position.X > 40f) left = false;
		// The vertical offset stays within 0.4 of the board height either way: a 100-high board
		// gives -40 to 40.
		MoveAhead b = (MoveAhead)BattleDR.NewBullet(bulletPrefab, GlobalPosition + new Vector2(left ? -100 : 100, (float)GD.RandRange(-board.Size.Y, board.Size.Y) * 0.4f));
		b.GlobalRotationDegrees = left ? 0 : 180;
		b.Modulate = Main.colorClear;
		b.Scale = scale;
		Coroutine.Start(BulletMove(b, left), this);
		
		cd = GD.RandRange(30, 60);
		amt += 1;
	}
	/// <summary>
	/// The bullet fades in, then flies at the board and drags it along on impact.
	/// </summary>
	IEnumerator BulletMove(MoveAhead b, bool left)
	{
		for (float t = 0; t < 20; t += Main.deltaTime)
		{
			b.Modulate = Main.colorClear.Lerp(Main.colorWhite, t / 20);
			yield return null;
		}
		Audio.PlaySound(bulletLaunch);
		Vector2 dir = left ? Vector2.Right : Vector2.Left;
		b.speed = dir * 6;
		// It hits the board's near wall, which sits half the board's width from this centred node.
		while (IsInstanceValid(b) && (b.GlobalPosition.X - GlobalPosition.X) * dir.X < -board.Size.X / 2)
			yield return null;
		if (!IsInstanceValid(b))
			yield break;
		Audio.PlaySound(bulletHit);
		CameraController.Shake(5, 1);
		b.QueueFree();
		// Any push still running is stopped first, so two moves never fight over the board's
		// position.
		Coroutine.Stop(pushing, true);
		pushing = Coroutine.Start(Common.Move(board, board.Position + dir * 25, 15, true, null, true), this);
	}
	void SetPos()
	{
		GlobalPosition = board.GlobalPosition + board.Size / 2;
	}
}
