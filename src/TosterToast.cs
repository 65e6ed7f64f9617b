/*
 * Fires toasts from three lane offsets under the active board in shuffled order, one every 60 time
 * units. Each toast shows a warning first, then flies up and back before it is freed. Past half
 * battle progress the soul switches to Shoot mode and rotates 180 degrees; otherwise nineTails is
 * disabled.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class TosterToast : Node
{
	public partial class ToastBullet
	{
		public TosterToast parent;
		public IBullet obj;
		public Control warning;
		public Vector2 target;
		public Vector2 start;
		private bool started;
		private float cd;
		private const float time = 100;

		public void Update()
		{
			// The toast holds still until its warning node is gone.
			if (IsInstanceValid(warning))
			{
				return;
			}

			if (!started)
			{
				started = true;
				Audio.PlaySound(parent.sound);
			}
			cd += Main.deltaTime;
			// At cd 50 the curve parameter is 0.5; at 100 it is 1 and the toast is freed.
			obj.GlobalPosition = Common.Beizier(start, target, start, cd / time);

			if (cd >= time)
			{
				obj.QueueFree();
			}
		}
	}

	[Export] private PackedScene warning;
	[Export] private Node2D toast;
	[Export] private Node2D nineTails;
	[Export] private AudioStream sound;
	private Vector2[] points = new Vector2[]
	{
		new Vector2(-37, 50),
		new Vector2(0, 50),
		new Vector2(37, 50)
	};
	private List<ToastBullet> bullets = new List<ToastBullet>();
	private float cd = 30;
	private int current;

	public override void _Ready()
	{
		Shuffle();

		if (BattleDR.current.activeBoard.caller.GetProgress() >= 0.5f)
		{
			BattleDR.current.currentMode = BulletBoards.SoulType.Shoot;
			BattleDR.current.UpdateSoul(BulletBoards.SoulType.Current);
			Coroutine.Start(BattleDR.current.SwitchSoulRotation(180, true, true));

			return;
		}

		nineTails.ProcessMode = ProcessModeEnum.Disabled;
	}

	private void Shuffle()
	{
		points = points.OrderBy(x => Guid.NewGuid()).ToArray();
	}

	public override void _Process(double delta)
	{
		// Walking backwards keeps RemoveAt from skipping the next entry.
		for (int i = bullets.Count - 1; i >= 0; i--)
		{
			if (!IsInstanceValid(bullets[i].obj))
			{
				bullets.RemoveAt(i);
				continue;
			}

			bullets[i].Update();
		}
		if (cd > 0)
		{
			cd -= Main.deltaTime;

			return;
		}
		Shoot();
	}

	private void Shoot()
	{
		cd = 60;
		ToastBullet bullet = new ToastBullet();
		bullet.obj = (IBullet)BattleDR.NewBullet(toast, BattleDR.current.activeBoard.GlobalPosition + points[current]);
		bullet.obj.CallDeferred(Node.MethodName.Reparent, this);
		AddChild(bullet.warning = warning.Instantiate<Control>());
		// Warning sits 32 units above the toast, which then targets 160 units above its spawn.
		bullet.warning.GlobalPosition = bullet.obj.GlobalPosition + Vector2.Up * 32;
		bullet.target = bullet.obj.GlobalPosition + Vector2.Up * 160;
		bullet.start = bullet.obj.GlobalPosition;
		bullet.parent = this;
		bullets.Add(bullet);
		current++;

		// Reshuffling after three shots uses each lane once per round.
		if (current >= 3)
		{
			current = 0;
			Shuffle();
		}
	}
}
