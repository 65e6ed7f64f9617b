/*
 * Draws a copy of its entity's sprite that is flipped vertically, stretched, tinted and placed
 * behind it, and follows the entity each frame. Without an entity it stays hidden.
 */
using Godot;

public partial class SpriteShadow: Sprite2D {
	
	public Entity entity;

	public Vector2 offsetFix = new Vector2(1, -1);

	public override void _Ready()
	{
		// Set runs after the parent lookup, so a shadow with no entity is hidden.
		entity ??= GetParentOrNull<Entity>();
		Set();
	}

	public override void _Process(double delta) {
		if (entity != null && Visible) {
			GlobalPosition = entity.GlobalPosition;
			Texture = entity.sprite.Texture;
			RegionRect = entity.sprite.RegionRect;
			FlipH = entity.sprite.FlipH;
			// offsetFix negates the vertical offset to match the vertical flip.
			Offset = entity.sprite.Offset * offsetFix;
		}
	}
	public void Set() {
		if (entity == null) {
			Visible = false;
			return;
		}
		FlipV = true;
		Scale = new Vector2(1f, 3f);
		Modulate = Main.colorTransparent;
		SelfModulate = Main.colorBlack;
		ZIndex = -1;
		RegionEnabled = true;
	}
}
