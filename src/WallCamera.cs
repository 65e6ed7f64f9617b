/*
 * A sprite that only holds exported fall point and hitbox references.
 */
using Godot;

[GlobalClass]
public partial class WallCamera : Sprite2D
{
	[Export] private Node2D fallPoint;
	[Export] private Area2D hitbox;
}
