/*
 * Makes these particles draw the same texture region as the source sprite each frame, and mirrors
 * them horizontally while the sprite is flipped.
 */
using Godot;

public partial class SpriteParticle : CpuParticles2D {

	[Export] Sprite2D source;
	AtlasTexture atlas;

	bool lastFlip;
	static readonly Vector2 invertScale = new Vector2(-1, 1);


	public override void _EnterTree()
	{
		atlas ??= new AtlasTexture();
		Texture = atlas;
	}

	public override void _Process(double delta)
	{
		atlas.Region = source.RegionRect;
		atlas.Atlas = source.Texture;
		// Scale is rewritten only when the flip state changes.
		if (source.FlipH!= lastFlip) {
			lastFlip = source.FlipH;
			if (source.FlipH) {
				Scale = invertScale;
			}else {
				Scale = Vector2.One;
			}
		}
	}

}
