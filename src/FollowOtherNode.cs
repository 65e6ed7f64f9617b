/*
 * Every frame, moves this node to a target node's global position plus an offset; Camera mode
 * targets the camera controller.
 */
using Godot;
using System;

public partial class FollowOtherNode : Node2D
{
	public enum Type{
		Camera,
		Other
	}

	[Export] private Type type;
	[Export] private Node2D node;
	[Export] private Vector2 offset;

	public override void _Ready()
	{
		if (type == Type.Camera)
		{
			node = CameraController.instance;
		}
	}

	public override void _Process(double delta)
	{
		// Holds the last position while the target is unset or freed.
		if (GodotObject.IsInstanceValid(node))
		GlobalPosition = node.GlobalPosition + offset;
	}
}
