/*
 * Moves this node back and forth along Common.Beizier through three points, eased with SmoothStep,
 * and spaces the chain links between start and this node. The timer cd runs between 0 and
 * swingTime, and invert sets which way it runs.
 */
using Godot;

public partial class SwingChain : Node2D {
	//設定
	
	[Export] Node2D start;
	[Export] Node2D[] points = new Node2D[3];
	[Export] Node2D[] chain;
	[Export] bool invert = false;
	[Export] float swingTime = 200;
	[Export] AudioStream swingSound;
	[Export] VisibleOnScreenNotifier2D notifier;

	float cd;

	public override void _Ready()
	{
		if (invert) { cd = swingTime; }
		SetPos(start);
		for (int i = 0;i<points.Length;i++) {
			SetPos(points[i]);
		}
	}
	void SetPos(Node2D obj) {
		Vector2 localPos = obj.Position;
		// TopLevel keeps start and the points fixed in the world while this node swings, each
		// placed at its local offset from this node's starting position.
		obj.TopLevel = true;
		obj.GlobalPosition = GlobalPosition + localPos;
	}

	public override void _Process(double delta) {
		if (!invert) {
			if (cd < swingTime) {
				cd += Main.deltaTime;
			}else {
				Switch();
			}
		}else {
			if (cd > 0) {
				cd -= Main.deltaTime;
			}else {
				Switch();
			}
		}

		Vector2 a = points[0].GlobalPosition;
		Vector2 b = points[1].GlobalPosition;
		Vector2 c = points[2].GlobalPosition;

		float time = Mathf.SmoothStep(0, 1, cd / swingTime);
		GlobalPosition = Common.Beizier(a, b, c, time);

		for (int i = 0;i <chain.Length;i++) {
			// With 4 links, v is 0, 0.25, 0.5 and 0.75, so no link sits on this node.
			float v = (float)i / chain.Length;
			chain[i].GlobalPosition = start.GlobalPosition.Lerp(GlobalPosition, v);
		}

	}

	void Switch() {
		invert = !invert;
		if (notifier?.IsOnScreen() ?? false) {
			Audio.PlaySound(swingSound, 1);
		}
	}
}
