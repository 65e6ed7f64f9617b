/*
 * Static helpers for Godot nodes. Most of them are IEnumerator routines (Move, Scale, Modulate,
 * Rotate, Spin, Shake, Arc) that change a node a little on each resumption and yield null between
 * steps. Coroutine.DoLoop resumes them once per tick, advancing their counters by Main.deltaTime.
 * The rest are plain math for sine waves and Bezier arcs, reflection-based copying of public
 * fields, swapping a node's script in place, recursive child search, and a wrapper around the 2D
 * physics ray query.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Godot;
public class Common
{
	/// <summary>
	/// Keys read from the dictionary IntersectRay returns; DoRaycast reads collider, position and
	/// shape by index 0, 1 and 2.
	/// </summary>
	private static readonly StringName[] rayProperties =
	{
		"collider",
		"position",
		"shape"
	};
    /// <summary>
    /// The fraction i / frameTime goes from 0 up to just below 1. For example, frameTime 1 with a
    /// step of 0.25 gives fractions 0, 0.25, 0.5 and 0.75, then the node snaps to pos.
    /// </summary>
    public static IEnumerator Move(Godot.Control obj, Vector2 pos, float frameTime, bool local = false, Vector2? start = null, bool smooth = false)
    {
		// The start is captured once, so every step lerps from a fixed origin and not from
		// wherever the node was left by the last step.
		start ??= local ? obj.Position : obj.GlobalPosition;
		for (float i = 0; i < frameTime; i += Main.deltaTime)
		{
			if (local)
				obj.Position = start.Value.Lerp(pos, smooth ? Mathf.SmoothStep(0, 1, i / frameTime) : (i / frameTime));
			else
				obj.GlobalPosition = start.Value.Lerp(pos, smooth ? Mathf.SmoothStep(0, 1, i / frameTime) : (i / frameTime));

			yield return null;
		}
        // The loop ends before the fraction reaches 1, so the target is set exactly here; with
        // frameTime 0 or less the node jumps straight to pos.
        if (local)
			obj.Position = pos;
        else
            obj.GlobalPosition = pos;
	}
    /// <summary>
    /// Node2D twin of the Control overload, with the same timing and snapping.
    /// </summary>
    public static IEnumerator Move(Godot.Node2D obj, Vector2 pos, float frameTime, bool local = false, Vector2? start = null, bool smooth = false)
    {
		start ??= local ? obj.Position : obj.GlobalPosition;
		for (float i = 0; i < frameTime; i += Main.deltaTime)
		{
			if (local)
				obj.Position = start.Value.Lerp(pos, smooth ? Mathf.SmoothStep(0, 1, i / frameTime) : (i / frameTime));
			else
				obj.GlobalPosition = start.Value.Lerp(pos, smooth ? Mathf.SmoothStep(0, 1, i / frameTime) : (i / frameTime));

			yield return null;
		}
		if (local)
			obj.Position = pos;
		else
			obj.GlobalPosition = pos;
	}
	/// <summary>
	/// Lerps Scale from start, or from the current scale, to the target, then snaps to the target.
	/// </summary>
	public static IEnumerator Scale(Godot.Node2D obj, Vector2 scale, float frameTime, bool smooth = false, Vector2? start = null)
	{
		start ??= obj.Scale;

		for (float i = 0; i < frameTime; i += Main.deltaTime)
		{
			obj.Scale = start.Value.Lerp(scale, smooth ? Mathf.SmoothStep(0, 1, i / frameTime) : (i / frameTime));
			yield return null;
		}
		obj.Scale = scale;
    }
	/// <summary>
	/// Colour fade from start, or from the current Modulate, to target; always linear, since it has
	/// no smooth option.
	/// </summary>
	public static IEnumerator Modulate(Godot.Node2D obj, Color target, float frameTime, Color? start = null)
	{
		start ??= obj.Modulate;

		for (float i = 0; i < frameTime; i += Main.deltaTime)
		{
			obj.Modulate = start.Value.Lerp(target, i / frameTime);

			yield return null;
		}
		obj.Modulate = target;
	}
	/// <summary>
	/// Lerps the degree values numerically, so going from 350 to 10 turns back through 340 degrees
	/// rather than forward through 20.
	/// </summary>
	public static IEnumerator Rotate(Godot.Node2D obj, float target, float frameTime, float? start = null)
	{
        start ??= obj.GlobalRotationDegrees;

		for (float i = 0; i < frameTime; i += Main.deltaTime)
		{
			obj.GlobalRotationDegrees = Mathf.Lerp(start.Value, target, i / frameTime);

			yield return null;
		}
		obj.GlobalRotationDegrees = target;
	}
	/// <summary>
	/// Adds rate degrees per unit of Main.deltaTime to the local rotation; there is no end value to
	/// snap to.
	/// </summary>
	public static IEnumerator Spin(Godot.Node2D obj, float rate, float frameTime)
	{
		float elapsed = 0;
		while (elapsed < frameTime)
		{
			obj.RotationDegrees += rate * Main.deltaTime;

			yield return null;
            // Elapsed grows after the yield, so the first turn happens on the first resumption.
            elapsed += Main.deltaTime;
		}
	}
    /// <summary>
    /// Zero at t = 0 and t = 1, with its peak amp at t = 0.5.
    /// </summary>
    public static float Arc(float t, float amp = 0.5f) => amp * Mathf.Sin(Mathf.Pi * t);
    /// <summary>
    /// Straight from start to end over t in 0..1, lifted by an arc of the given height; a negative
    /// height rises, since up is negative y.
    /// </summary>
    public static Vector2 Hop(Vector2 start, Vector2 end, float t, float height) => start.Lerp(end, t) + Vector2.Down * Arc(t, height);
    /// <summary>
    /// Global positions, in the same order as the list.
    /// </summary>
    public static Vector2[] PosFromNode(in IList<Node2D> list)
    {
        Vector2[] positions = new Vector2[list.Count];
        for (int i = 0; i < positions.Length; i++)
        {
            positions[i] = list[i].GlobalPosition;
        }
        return positions;
    }
    /// <summary>
    /// Replaces the contents with start, start+1, ..., max-1; start 2 with max 5 gives 2, 3, 4, and
    /// start &gt;= max leaves the list empty.
    /// </summary>
    public static void FillArray(ref List<int> array, in int max, in int start = 0)
	{
		array.Clear();
		for (int i = start; i < max; i++)
			array.Add(i);
	}
    /// <summary>
    /// True only for equal counts and pairwise Equals at every index.
    /// </summary>
    public static bool Compare<T>(in IList<T> a, in IList<T> b)
    {
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (!a[i].Equals(b[i]))
                return false;
        }
        return true;
    }
    /// <summary>
    /// Reads every public field of a before writing any of them into b; a field whose set throws is
    /// skipped silently.
    /// </summary>
    public static void CopyValues<T>(in T a, ref T b)
    {
        var fields = typeof(T).GetFields();
        var values = new object[fields.Length];

        for (int i = 0; i < fields.Length; i++)
            values[i] = fields[i].GetValue(a);

        for (int i = 0; i < fields.Length; i++)
        {
            try
            {
                fields[i].SetValue(b, values[i]);
            } catch {}
        }
    }
    /// <summary>
    /// Each step offsets the captured position by a random amount in [-intensity, intensity] on
    /// each axis, then the position is restored at the end.
    /// </summary>
    public static IEnumerator Shake(Godot.Control obj, float intensity = 1f, float time = 5f)
    {
        Vector2 pos = obj.GlobalPosition;
        for (float i = 0; i <= time; i += Main.deltaTime)
        {
            obj.GlobalPosition = pos + new Vector2((float)GD.RandRange(-intensity, intensity), (float)GD.RandRange(-intensity, intensity));
            yield return null;
        }
        obj.GlobalPosition = pos;
    }
    public static IEnumerator Shake(Godot.Node2D obj, float intensity = 1f, float time = 5f)
    {
        Vector2 pos = obj.GlobalPosition;
        for (float i = 0; i <= time; i += Main.deltaTime)
        {
            obj.GlobalPosition = pos + new Vector2((float)GD.RandRange(-intensity, intensity), (float)GD.RandRange(-intensity, intensity));
            yield return null;
        }
        obj.GlobalPosition = pos;
    }
	public static void SwapType<BaseClass, TargetClass>(ref BaseClass en, in string subFolder = "", bool callReady = false) where BaseClass: Node where TargetClass: BaseClass
	{
		var fields = typeof(BaseClass).GetFields();
		var values = new object[fields.Length];

		for (int i = 0; i < fields.Length; i++) values[i] = fields[i].GetValue(en);

		ulong instanceId = en.GetInstanceId();
		en.SetScript(GD.Load<Script>("res://Scripts/" + subFolder + typeof(TargetClass) + ".cs"));
		en = GodotObject.InstanceFromId(instanceId) as BaseClass;

		for (int i = 0; i < fields.Length; i++)
			try
			{
				fields[i].SetValue(en, values[i]);
			} catch {}
		if (callReady)
			en._Ready();
	}
	/// <summary>
	/// Depth-first, with each node before its children; includeSelf only applies to the top node,
	/// because the recursive calls use the default true.
	/// </summary>
	public static T[] FindChildOfType<T>(Node parent, bool includeSelf = true) where T : Node
    {
        List<T> collected = new();

        if (includeSelf && parent is T good)
            collected.Add(good);

        if (parent.GetChildCount() > 0)
            foreach (Node child in parent.GetChildren())
                collected.AddRange(FindChildOfType<T>(child));

        return collected.ToArray();
    }
	public static float Distance(float a, float b) => Math.Abs(a - b);
	/// <summary>
	/// Hit position, collider node and shape from one ray query; world is shared and refreshed on
	/// every DoRaycast.
	/// </summary>
	public class RayCast
	{
		public Vector2 pos;
        public Node obj;
        public Shape2D shape;

        public static PhysicsDirectSpaceState2D world;
    }
    /// <summary>
    /// A ray that starts and ends at one point, used as a point probe.
    /// </summary>
    public static RayCast DoRaycast(Vector2 pos, uint layers = uint.MaxValue)
		=> DoRaycast(pos, pos, layers);
	/// <summary>
	/// With areas set, areas are hit too, including one the ray starts inside.
	/// </summary>
	public static RayCast DoRaycast(Vector2 pos, Vector2 end, uint layers = uint.MaxValue, Godot.Collections.Array<Rid> ignore = null, bool areas = false)
	{
        RayCast.world = Main.worldSpace.DirectSpaceState;
        RayCast cast = new RayCast();

		PhysicsRayQueryParameters2D ray = PhysicsRayQueryParameters2D.Create(pos, end, layers, ignore);
		ray.CollideWithAreas = areas;
		ray.HitFromInside = areas;
		Godot.Collections.Dictionary result = RayCast.world.IntersectRay(ray);

		// Null means nothing was hit, so callers must check for it.
		if (result == null || result.Count == 0) return null;

		// A collider that is not a Node comes back as a null obj.
		cast.obj = result[rayProperties[0]].AsGodotObject() as Node;
        cast.pos = (Vector2)result[rayProperties[1]];
        cast.shape = result[rayProperties[2]].AsGodotObject() as Shape2D;

		return cast;
    }
    /// <summary>
    /// Quadratic Bezier built from nested lerps; at t = 0.5 it gives 0.25a + 0.5b + 0.25c.
    /// </summary>
    public static Vector2 Beizier(in Vector2 a, in Vector2 b, in Vector2 c, in float t) => a.Lerp(b, t).Lerp(b.Lerp(c, t), t);
    /// <summary>
    /// The control point sits h above the midpoint of a and c (Up is negative y), so the curve's
    /// apex at t = 0.5 is only h/2 above that midpoint.
    /// </summary>
    public static Vector2 Beizier(in Vector2 a, in float h, in Vector2 c, in float t)
    {
        Vector2 b = a.Lerp(c, 0.5f) + Vector2.Up * h;
        return Beizier(a, b, c, t);
    }
	/// <summary>
	/// Moves along the Bezier from start through mid to end, then snaps to end.
	/// </summary>
	public static IEnumerator Arc(Node2D obj, Vector2 start, Vector2 mid, Vector2 end, float frameTime)
	{
		for (float i = 0f; i < frameTime; i += Main.deltaTime)
		{
			obj.GlobalPosition = Beizier(start, mid, end, i / frameTime);
			yield return null;
		}
		obj.GlobalPosition = end;
	}
	/// <summary>
	/// Same movement, with the control point given as a height above the midpoint.
	/// </summary>
	public static IEnumerator Arc(Node2D obj, Vector2 start, float mid, Vector2 end, float frameTime)
	{
		for (float i = 0f; i < frameTime; i += Main.deltaTime)
		{
			obj.GlobalPosition = Beizier(start, mid, end, i / frameTime);
			yield return null;
		}
		obj.GlobalPosition = end;
	}
	/// <summary>
	/// The angle in degrees is ticks in milliseconds times frequency plus variance, so frequency 1
	/// repeats every 360 ms.
	/// </summary>
	public static float SinOverTime(float frequency = 1, float variance = 0)
        => Mathf.Sin(Mathf.DegToRad(Time.GetTicksMsec() * frequency + variance));
	/// <summary>
	/// The same wave, with the caller supplying the variable in place of time.
	/// </summary>
	public static float SinOverVar(float var, float frequency = 1, float variance = 0)
		=> Mathf.Sin(Mathf.DegToRad(var * frequency + variance));
}
