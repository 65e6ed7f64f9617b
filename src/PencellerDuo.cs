/*
 * Runs three child bullets in a fixed rotation. Each rises toward showY with a sound, then drops
 * with a second sound, then resets above view after a random cooldown. The state values 0, 1 and 2
 * make each sound play once per cycle.
 */
using Godot;

public partial class PencellerDuo : Control {
	private const float startY = -31;
	private const float showY = -15;
	private const float speed = 1;

	[Export] private AudioStream[] sounds;

	private Node2D[] bullets = new Node2D[3];
	private int[] order = new int[3];
	private int[] state = new int[3];
	private float[] cd = new float[3];

	public override void _Ready() {
		for (int i = 0; i < 3; i++) {
			bullets[i] = GetChild<Node2D>(i);
			// The start is random and each next entry follows the previous one. If Main.Repeat
			// wraps to 0..2, a start of 2 gives order 2,0,1, so cd[2]=0, cd[0]=100 and cd[1]=200.
			if (i == 0) order[i] = Main.RandomRange(0,2);
			else order[i] = (int)Main.Repeat(order[i-1]+1, order.Length);
			cd[order[i]] = 100*i;
		}
	}

	public override void _Process(double delta) {

		for (int j = 0; j < 3; j++) {
			int i = order[j];
			float y = bullets[i].Position.Y;
			cd[i] -= Main.deltaTime;
			
			if (cd[i] < 0) {
				// During the first 30 units after the cooldown ends, the bullet eases upward.
				// After that it falls 1 pixel per frame, not scaled by deltaTime.
				if (cd[i] > -30) {
					if (state[i] == 0) { 
						Audio.PlaySound(sounds[0]);
						state[i] = 1;
					}
					y = Mathf.Lerp(y, showY, Main.deltaTime*0.1f);
				} else {
					if (state[i] == 1) { 
						Audio.PlaySound(sounds[1]);
						state[i] = 2;
					}
					y += 1;
				}
				bullets[i].Position = new Vector2(bullets[i].Position.X, y);

				// Past a Y of 140, the bullet gets a new 30 to 60 cooldown and is cleared as
				// grazed so it can count again.
				if (bullets[i].Position.Y > 140) {
					state[i] = 0;
					cd[i] = Main.RandomRange(30,60);
					((IBullet)bullets[i]).grazed = false;
					bullets[i].Position = new Vector2(bullets[i].Position.X, PencellerDuo.startY);
				}
			}
		}
	}
}
