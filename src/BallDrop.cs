/*
 * Runs a timed spawner that keeps a pool of prefab spheres. It reuses a disabled sphere or
 * instantiates a new child, places it at a random big or small spawner and activates it. Every
 * frame it moves enabled spheres by direction and deactivates those past maxDistance.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class BallDrop : Node
{
	[Export]
	private PackedScene prefab;
	[Export]
	private Node2D[] smallSpawners, bigSpawners;
	[Export]
	private VisibleOnScreenNotifier2D screenCheck;
	[Export]
	private AudioStream sound;
	[Export]
	private Vector2 direction;
	[Export]
	private Entity.AlignDir checkDir = Entity.AlignDir.Vertical;
	[Export]
	float delay = 60, bigScale = 1, smallScale = 0.65f, bigPercent = 20, maxDistance = 300;

	List<Node2D> spheres = new();
	float cd;

	public override void _Ready()
	{
	}
	public override void _Process(double delta)
	{
		for (int i = 0; i < spheres.Count; i++)
		{
			if (GodotObject.IsInstanceValid(spheres[i]) && spheres[i].ProcessMode == ProcessModeEnum.Inherit)
			{
				spheres[i].Position += direction * Main.deltaTime;
				// && binds tighter than ||, so only the axis named by checkDir is tested; with
				// maxDistance 300 a vertical sphere at Y -301 is deactivated.
				if (checkDir == Entity.AlignDir.Vertical && Mathf.Abs(spheres[i].Position.Y) > maxDistance || checkDir == Entity.AlignDir.Horizontal && Mathf.Abs(spheres[i].Position.X) > maxDistance) Main.SetActive(spheres[i],false);
			}
		}
        if (cd > 0)
        {
            cd-=Main.deltaTime;
            return;
        }
        var sphere = spheres.FirstOrDefault(x => GodotObject.IsInstanceValid(x) && x.ProcessMode == ProcessModeEnum.Disabled);
        if (sphere == null)
        {
            AddChild(sphere = prefab.Instantiate<Node2D>());
            spheres.Add(sphere);
        }
        // RandRange on ints includes both ends, so with bigPercent 20 the values 0 to 20 pick a
        // big sphere, 21 of 101 outcomes.
        if (GD.RandRange(0, 100) <= bigPercent)
        {
            sphere.Scale = Vector2.One * bigScale;
            sphere.GlobalPosition = bigSpawners[GD.RandRange(0, bigSpawners.Length - 1)].GlobalPosition;
        }
        else
        {
            sphere.Scale = Vector2.One * smallScale;
            sphere.GlobalPosition = smallSpawners[GD.RandRange(0, smallSpawners.Length - 1)].GlobalPosition;
        }
		Main.SetActive(sphere,true);
        if (screenCheck.IsOnScreen()) Audio.PlaySound(sound);
        cd = delay;
    }
}
