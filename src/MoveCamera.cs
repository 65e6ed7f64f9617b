/*
 * Event step that sets what the camera follows and may pan it. With trackPlayer the camera follows
 * the player and the step ends. Otherwise it follows the exported entity and pans either once
 * toward this node's position or through each child node in turn. It waits for every pan to finish
 * and adds the camera's manual offset to each target.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;
using EventParts;

[GlobalClass]
public partial class MoveCamera : Node2D, EventPart {
	public EventController parent { get; set; } = null;
	public bool parallel { get; set; }
	public Coroutine routine { get; set; } = null;
	[Export] Entity follow;
	[Export] bool trackPlayer;
	[Export] float speed = 1;
	[Export] bool panLerp;
	public IEnumerator Routine() {
		if (trackPlayer){
			CameraController.instance.follow = Player.entity;
		} else {
			CameraController.instance.follow = follow;
			Coroutine cor;
			if (panLerp){
				cor = Coroutine.Start(CameraController.Pan(GlobalPosition + CameraController.instance.manualOffset, speed));
				while (!cor.done){
					yield return null;
				}
			} else {
				for (var x = 0; x < GetChildCount(); x++){
					Vector2 pos;
					// ignoreX metadata keeps the camera's current X and takes only the child's Y;
					// ignoreY does the reverse, and ignoreX wins if both are set.
					if (GetChild<Node2D>(x).HasMeta("ignoreX")) {
						pos = new(CameraController.instance.GlobalPosition.X, GetChild<Node2D>(x).GlobalPosition.Y);
					} else if (GetChild<Node2D>(x).HasMeta("ignoreY")) {
						pos = new(GetChild<Node2D>(x).GlobalPosition.X, CameraController.instance.GlobalPosition.Y);
					} else {
						pos = GetChild<Node2D>(x).GlobalPosition;
					}
					cor = Coroutine.Start(CameraController.Pan(pos + CameraController.instance.manualOffset, speed, true));
					while (!cor.done){
						yield return null;
					}
				}
			}
		}
	}
}
