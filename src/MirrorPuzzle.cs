/*
 * A pushable mirror for a LightBeam that adds itself to the beam's mirrors list. When a node
 * tagged as water touches the lens, an unlocked mirror turns one step and asks the beam to
 * recalculate. The bullet is destroyed whether or not the mirror turned.
 */
using Godot;

[GlobalClass]
public partial class MirrorPuzzle : CratePush
{
	public enum Direction { Right, RightDown, Down, LeftDown, Left, LeftUp, Up, RightUp };
	[Export] public Direction currentDir;

	[Export] bool locked;

	[Export] LightBeam beam;

	[ExportSubgroup("Components")]
	[Export] public Node2D[] points;
	[Export] public Sprite2D reflection;
	[Export] public Sprite2D baseSprite;
	[Export] public Area2D lens;
	[Export] AnimationPlayer anim;

	public Direction beamDirection;
	SegmentShape2D beamLine;

	public override void _Ready()
	{
		base._Ready();
		// Registers with the beam on ready, as MirrorSwitch does, so the beam can hide and reset it.
		beam.mirrors.Add(this);
	}

	void Pushed()
	{
		reflection.Visible = false;
	}

	void UpdateSprite()
	{
		anim.Play(currentDir.ToString());
		// Applies the animation's first frame at once instead of on the next process step.
		anim.Advance(0);
	}

	void LensTouched(Node other)
	{
		if (other.HasMeta(Enemy.waterTag))
		{
			if (!locked)
			{
				currentDir++;
				// Stepping past RightUp wraps around, so RightUp becomes Right.
				if (currentDir > Direction.RightUp) currentDir = Direction.Right;

				UpdateSprite();

				beam.CallDeferred(LightBeam.MethodName.Recalculate);
			}

			CommonEvents.DestroyWaterBullet(other);
		}
	}
}
