/*
 * Area that passes water-tagged areas touching it to CommonEvents.DestroyWaterBullet.
 */
using Godot;

public partial class WaterWall : Area2D
{

	public override void _Ready()
	{
		AreaEntered += Enter;
		CollisionLayer = 128;
		// The mask equals the layer, so only areas on the 128 layer bit trigger Enter.
		CollisionMask = CollisionLayer;
	}

	private void Enter(Node other)
	{
		if (other.HasMeta(Enemy.waterTag))
		{
			CommonEvents.DestroyWaterBullet(other);
		}
	}
}
