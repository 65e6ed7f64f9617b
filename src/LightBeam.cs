/*
 * Draws a light beam as a chain of Line2D points, starting at the node's origin and heading down,
 * by repeatedly shape-casting with the exported ShapeCast2D tester. Recalculate first hides every
 * registered mirror's reflection and turns every registered switch off. TestLine then decides for
 * each segment whether the beam runs out into open space, stops on a wall, or hits a lens and
 * turns toward that mirror's first point. Switches the beam crosses are turned on and excluded, so
 * the cast carries on past them. The player and followers are excluded from casts once set becomes
 * true on the first _Process, and Reset and LateRecalculate rerun the trace one coroutine step
 * later.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class LightBeam : Line2D
{
    private readonly StringName lensTag = "Lens", beamWall = "Wall";
    /// <summary>
    /// Caps the trace loop; each pass adds at most one point, so the line holds at most maxBounces
    /// + 1 points.
    /// </summary>
    [Export] private int maxBounces = 15;
    [Export] private ShapeCast2D tester;

    public List<MirrorPuzzle> mirrors = new List<MirrorPuzzle>();
    public List<MirrorSwitch> switches = new List<MirrorSwitch>();

    /// <summary>
    /// The lens area the beam last bounced off. TestLine ignores it so the next cast, which starts
    /// at that lens, does not hit it again; Recalculate clears it before each trace.
    /// </summary>
    private Area2D hit;

    public const uint lightLayer = 256;
    private bool set;

    private const float maxDist = 1000;

    public override void _EnterTree()
    {
    }

    public override void _Ready()
    {
        Recalculate();
    }

    public override void _Process(double delta)
    {
        // Party exclusion runs once, on the first frame; the trace started in _Ready runs before
        // it and so casts without those exceptions.
        if (!set)
        {
            ExcludeParty();
            set = true;
        }
    }

    void ExcludeParty()
    {
        tester.AddExceptionRid(Player.entity.GetRid());
        for (int i = 0; i < Player.instance.followers.Count; i++)
        {
            tester.AddExceptionRid(Player.instance.followers[i].GetRid());
        }
    }

    void Reset()
    {
        for (int i = 0; i < mirrors.Count; i++)
        {
            mirrors[i].Reset();
        }
        LateRecalculate();
    }

    public void LateRecalculate()
    {
        Coroutine.Start(LateRecalculteRoutine());
    }

    IEnumerator LateRecalculteRoutine()
    {
        // Yields once before retracing, so the trace runs after work done in the same step, such
        // as the mirror resets in Reset.
        yield return null;
        Recalculate();
    }

    public void Recalculate()
    {
        for (int i = 0; i < mirrors.Count; i++)
        {
            if (IsInstanceValid(mirrors[i]))
                mirrors[i].reflection.Visible = false;
        }
        for (int i = 0; i < switches.Count; i++)
        {
            if (IsInstanceValid(switches[i]))
                switches[i].Toggle(false);
        }
        ClearPoints();
        hit = null;
        AddPoint(Vector2.Zero);
        var pos = Vector2.Zero;
        var dir = Vector2.Down;
        for (int i = 0; i < maxBounces; i++)
        {
            // Each segment starts from the last point added, which is the origin or the previous
            // lens position.
            pos = GetPointPosition(GetPointCount() - 1);
            var result = TestLine(in pos, in dir);
            if (result == null)
            {
                // Nothing stopped the beam, so it runs the full cast length, which is direction
                // times maxDist.
                AddPoint(pos + tester.TargetPosition);
                break;
            }
            else if (result is Vector2 point)
            {
                AddPoint(ToLocal(point));
                break;
            }
            else if (result is MirrorPuzzle mirror)
            {
                Vector2 lensPos = ToLocal(mirror.lens.GlobalPosition);
                AddPoint(lensPos);
                Vector2 reverseDir = -dir;
                Vector2 dirToMirrorPoint = mirror.lens.GlobalPosition.DirectionTo(mirror.points[0].GlobalPosition);
                // Rounds the angle between the reversed beam and the lens-to-point direction to a
                // multiple of 45 degrees. For example, a beam moving Down (0,1) with the point to
                // the right gives a reverse of (0,-1) and an angle of 90, so the beam turns right.
                // A result of 0 or 180 ends the trace at the lens.
                float snap = Mathf.Snapped(Mathf.Abs(Mathf.RadToDeg(reverseDir.AngleTo(dirToMirrorPoint))), 45);
                if (snap < 10 || Mathf.Abs(snap - 180) < 10)
                {
                    break;
                }
                // Rounds each component to -1, 0 or 1, giving one of eight directions; a diagonal
                // such as (1,1) is not normalized, so diagonal casts reach about 1414 instead of
                // 1000.
                dir = dirToMirrorPoint.Snapped(Vector2.One);
                mirror.reflection.Visible = true;
            }
        }
    }

    /// <summary>
    /// Returns null when nothing relevant is hit, a global collision point for a wall, or the
    /// MirrorPuzzle parent of a lens.
    /// </summary>
    private object TestLine(in Vector2 from, in Vector2 direction)
    {
        tester.Position = from;
        tester.TargetPosition = direction * maxDist;
        // This also drops the player and follower exceptions added in _Process, so they are
        // added again once they have been set.
        tester.ClearExceptions();
        if (set)
            ExcludeParty();
        while (true)
        {
            bool rescan = false;
            tester.ForceShapecastUpdate();
            if (tester.IsColliding())
            {
                for (int j = 0; j < tester.GetCollisionCount(); j++)
                {
                    if (tester.GetCollider(j) is Area2D area)
                    {
                        if (hit != area)
                        {
                            // Check if is switch
                            MirrorSwitch sw = area as MirrorSwitch;
                            if (sw != null)
                            {
                                sw.Toggle(true);
                                // The switch is excluded and the cast rerun so the beam continues
                                // through it; the break stops reading collision results from the
                                // old cast.
                                tester.AddException(sw);
                                rescan = true;
                                break;
                            }
                            // Lens
                            else if (area.HasMeta(lensTag))
                            {
                                hit = area;
                                // A lens area is expected to be a direct child of its
                                // MirrorPuzzle.
                                return area.GetParent<MirrorPuzzle>();
                            }
                            else if (area.HasMeta(beamWall))
                            {
                                return tester.GetCollisionPoint(j);
                            }
                        }
                    }
                }
            }
            if (rescan) continue;
            break;
        }
        return null;
    }

    public struct Directions
    {
        public Vector2[] input;
        public Vector2 output;
    }
}
