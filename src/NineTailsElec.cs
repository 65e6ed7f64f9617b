/*
 * Spawns five tails over the board. After startDelay, each frame sways every tail and lets the
 * first HowManyOf(NineTails)+1 of them alternate between showing their point and firing a downward
 * lightning bullet. TailData holds per-tail timers and state, and its parent reference gives
 * access to lowPos, the sound and the bullet scene.
 */
using Godot;

public partial class NineTailsElec : Node
{
	#region Vars

	public readonly Vector2 lowPos = new(0f, -80f);
	[Export] private PackedScene tailPrefab, bullet;
	[Export] private AudioStream chargeSound, bulletSound;
	private TailData[] tails;
	public float startDelay = 0f;
	const int amt = 5;

	#endregion

	public override void _Ready()
	{
		// Deferring lets setup run at idle time, after the current ready callbacks.
		CallDeferred(MethodName.LateStart);
	}

	private void LateStart()
	{
		BattleDR.current.activeBoard.caller.entity.anim.Play("Attack2");

		// Tails with index below activeCount fire, while the constant count (amt) is always
		// spawned.
		int activeCount = BattleDR.current.HowManyOf(Entity.IDs.NineTails) + 1;
		tails = new TailData[NineTailsElec.amt];
		int actives = 0;
		for (int i = 0; i < NineTailsElec.amt; i++)
		{
			var t = tailPrefab.Instantiate<Node2D>();
			BattleDR.current.activeBoard.AddChild(t);
			// With amt 5, i/5 gives tail X positions of -20, -12, -4, 4 and 12.
			t.Position = new(Mathf.Lerp(-20f, 20f, i / (float)NineTailsElec.amt), -150f);

			tails[i] = new()
			{
				tail = t.GetChild<Node2D>(1),
				point = t.GetChild<Node2D>(1).GetChild<Node2D>(0),
				active = i < activeCount,
				id = i,
				parent = this
			};

			tails[i].tail.Scale = Vector2.One * 1.5f;
			tails[i].point.Visible = false;
			if (tails[i].active)
			{
				// The random delay is multiplied by the active index, so firing is staggered. The
				// first active tail gets 0, the third gets 40..80.
				tails[i].cd = GD.RandRange(20, 40) * actives;
				actives++;
			}
		}
	}

	public override void _Process(double delta)
	{
		if (startDelay < 30f) { startDelay += Main.deltaTime; return; }
		for (int i = 0; i < NineTailsElec.amt; i++)
			tails[i].Update();
	}

	public struct TailData
	{
		public float cd;
		public Node2D tail, point;
		public bool active;
		byte state;
		public int id;
		public NineTailsElec parent;

		public void Update()
		{
			// Each tail eases toward lowPos plus a sine sway, phase-shifted by its id.
			tail.Position = tail.Position.Lerp(parent.lowPos + new Vector2(Common.SinOverTime(0.1f, id * 300f) * 40f,
				Common.SinOverTime(0.1f, id * 250f) * 10f), Main.deltaTime * 0.1f);
			tail.RotationDegrees = Common.SinOverTime(0.1f, id * 450f) * 10f;

			if (!active) return;
			if (cd > 0f) { cd -= Main.deltaTime; return; }
			// State 0 shows the point as a warning for 30..70. State 1 hides it, fires, and waits
			// 30..50.
			switch (state)
			{
				case 0:
					state = 1;
					point.Visible = true;
					cd = GD.RandRange(30, 70);
					break;
				case 1:
					state = 0;
					point.Visible = false;
					Shoot();
					cd = GD.RandRange(30, 50);
					break;
			}
		}

		private void Shoot()
		{
			Audio.PlaySound(parent.bulletSound, 1f, 1.1f);
			var lightning = (MoveAhead)BattleDR.NewBullet(parent.bullet, point.GlobalPosition);
			lightning.speed = Vector2.Down * 2f;
			lightning.SetMeta(BattleDR.elecTag, true);
		}
	}
}
