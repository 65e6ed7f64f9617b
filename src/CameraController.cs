/*
 * Drives a single Camera2D, registered as the static instance in _EnterTree, which every static
 * helper reads. Each physics frame, UpdatePos moves the camera toward one source, checked in this
 * order: an autoMove glide, a valid followed node plus manualOffset, or a fixed target. The result
 * is then clamped to the current room's limits. Shake runs deferred after each process frame,
 * jittering the camera and the contents Control by whole-pixel offsets. Transition fades the cover
 * Control's tint in a coroutine. The Pan coroutines move the camera directly after clearing
 * follow, and PanToObj can resume following once the pan ends.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class CameraController : Camera2D
{
    public static readonly Vector2 defaultOffset = new Vector2(0, -16);

    public float scrollSpeed = 5F;
    public Node2D follow = null;
    public float shakeTime;
    public float shakeIntensity = defaultShake;

    [Export] public Vector2 manualOffset = defaultOffset;
    [Export] public float speed = 1F;
    [Export] public Control contents;
    [Export] public Control cover;
    [Export] public Control cover2;
    [Export] public CanvasLayer ui;

    public static Coroutine transitionRoutine;

    /// <summary>
    /// Used only when no glide is running and follow is not a valid node.
    /// </summary>
    public Vector2? target = null;
    /// <summary>
    /// Position saved when a shake starts on a camera with no target or follow, so the camera
    /// returns there afterward.
    /// </summary>
    private Vector2? endShake = null;
    /// <summary>
    /// Position before this frame's movement, compared afterward to decide whether smoothing stays
    /// on.
    /// </summary>
    private Vector2 lastPos;

    /// <summary>
    /// Setting autoMove glides the camera from where it is (lerpFrom) to that point (lerpTo);
    /// transitioning stays true until it arrives.
    /// </summary>
    public Vector2 autoMove
    {
        get => lerpTo;
        set
        {
            // Clearing follow and target stops them from pulling the camera during or after the
            // glide.
            lerpFrom = GlobalPosition;
            lerpTo = value;
            autoMoveTime = 0;
            transitioning = true;
            follow = null;
            target = null;
        }
    }
    public Vector2 lerpFrom, lerpTo;
    public bool transitioning;
    private float autoMoveTime;
    private const float autoMoveLength = 60F;

    public static CameraController instance;

    public override void _EnterTree()
    {
        // Lower physics priority runs before nodes with the default priority of zero.
        ProcessPhysicsPriority = -1;
        ProcessCallback = Camera2DProcessCallback.Idle;

        instance = this;
    }

    #region shake
    public const float defaultShake = 2F;
    public static void Shake(float time = 5F, float intensity = 1F)
    {
        instance.shakeTime = time;
        instance.shakeIntensity = intensity;
    }

    public override void _Process(double delta)
    {
        // Deferred so the shake offset applies after the rest of this frame's processing.
        CallDeferred(MethodName.DoShake);
    }
    #endregion
    private void LateUpdate()
    {
    }

    public override void _PhysicsProcess(double delta)
    {
        UpdatePos();

        //Clamp position to limits
        if (Room.current != null)
            GlobalPosition = new Vector2(Mathf.Clamp(GlobalPosition.X, Room.current.cameraLimit[0].X, Room.current.cameraLimit[1].X), Mathf.Clamp(GlobalPosition.Y, Room.current.cameraLimit[0].Y, Room.current.cameraLimit[1].Y));
        // Smoothing stays on only while not shaking, outside events, and after moving at most
        // about 0.45 px (0.2 squared) this frame; otherwise the camera snaps.
        PositionSmoothingEnabled = shakeTime <= 0 && Main.inEvent == null && lastPos.DistanceSquaredTo(GlobalPosition) <= 0.2F;
    }

    public void UpdatePos()
    {
        lastPos = GlobalPosition;
        if (transitioning)
        {
            autoMoveTime += Main.physisDelta;
            // With autoMoveTime 30 of 60, SmoothStep(0,1,0.5) is 0.5, so the camera is halfway;
            // Min caps progress at 1.
            GlobalPosition = lerpFrom.Lerp(lerpTo, Mathf.SmoothStep(0, 1, Mathf.Min(autoMoveTime / autoMoveLength, 1)));
            transitioning = autoMoveTime < autoMoveLength;
        }
        else if (GodotObject.IsInstanceValid(follow))
            GlobalPosition = GlobalPosition.Lerp(follow.GlobalPosition + manualOffset, speed * Main.physisDelta);
        else if (target.HasValue)
            GlobalPosition = GlobalPosition.Lerp(target.Value, speed * Main.physisDelta);
    }

    private void DoShake()
    {
        if (shakeTime > 0)
        {
            // ??= keeps the first saved position for the whole shake.
            if (!target.HasValue && follow == null)
                endShake ??= GlobalPosition;
            float[] offset = { Main.RandomRange(-shakeIntensity, shakeIntensity), Main.RandomRange(-shakeIntensity, shakeIntensity) };
            for (int i = 0; i < offset.Length; i++)
            {
                // Each axis moves at least one whole pixel: 0.3 becomes 1, 0 becomes -1 and -1.6
                // rounds to -2.
                if (offset[i] > -1 && offset[i] < 1)
                    if (offset[i] > 0) offset[i] = 1F;
                    else offset[i] = -1F;
                else
                    offset[i] = Mathf.Round(offset[i]);
            }
            Vector2 newOffset = new Vector2(offset[0], offset[1]);
            contents.Position = newOffset;
            // A moving camera is nudged against the offset while contents shift with it; a static
            // camera jitters around its saved position.
            if (!endShake.HasValue)
                GlobalPosition -= newOffset;
            else
                GlobalPosition = endShake.Value + newOffset;
            shakeTime -= Main.deltaTime;
        }
        else
        {
            // Returns a static camera to where the shake began and re-centres contents.
            if (!target.HasValue && follow == null && endShake.HasValue)
                GlobalPosition = endShake.Value;
            endShake = null;
            contents.Position = Vector2.Zero;
        }
    }

    public static IEnumerator WaitTransition(Color color, float time = 0F, int? sort = null, Color? startColor = null)
    {
        Transition(color, time, sort, startColor);
        // With time 0 no routine is stored, so the loop ends immediately.
        while (transitionRoutine?.done == false)
            yield return null;
    }

    public static void Transition(Color color, float time = 0F, int? sort = null, Color? startColor = null)
    {
        if (sort.HasValue)
            instance.cover.ZIndex = sort.Value;
        else
            instance.cover.ZIndex = 4000;
        instance.cover.Visible = true;
        // A new transition replaces a fade that is still running instead of competing with it.
        if (transitionRoutine?.done == false)
            Coroutine.Stop(transitionRoutine, false);
        if (time == 0F)
        {
            transitionRoutine = null;
            instance.cover.SelfModulate = color;
        }
        else
        {
            // startColor, if given, replaces the current tint as the fade's starting point.
            instance.cover.SelfModulate = startColor ?? instance.cover.SelfModulate;
            transitionRoutine = Coroutine.Start(DelayedTransition(color, time, instance.cover.SelfModulate));
        }
    }

    private static IEnumerator DelayedTransition(Color to, float time, Color start)
    {
        float t = 0;
        while (t <= time)
        {
            instance.cover.SelfModulate = start.Lerp(to, t / time);
            yield return null;
            t += Main.deltaTime;
        }
        // The loop can exit before t/time reaches 1, so the end colour is set exactly.
        instance.cover.SelfModulate = to;
    }

    #region Pan
    public static IEnumerator PanToObj(Node2D targetObj, float time = 1F, bool fixedRate = true, bool addOffset = true, bool setTarget = true)
    {
        Coroutine routine = Coroutine.Start(PanToObj(instance.GlobalPosition, targetObj, time, fixedRate, addOffset, setTarget));
        while (!routine.done)
            yield return null;
    }

    public static IEnumerator PanToObj(Vector2 startPos, Node2D targetObj, float time = 1F, bool fixedRate = true, bool addOffset = true, bool setTarget = true)
    {
        // The object's position is sampled once, so movement during the pan is not tracked.
        Coroutine routine = Coroutine.Start(Pan(startPos, targetObj.GlobalPosition + (addOffset ? instance.manualOffset : Vector2.Zero), time, fixedRate));
        while (!routine.done)
            yield return null;
        if (setTarget)
            instance.follow = targetObj;
    }

    public static IEnumerator Pan(Vector2 pos, float time, bool fixedRate = true, float failsafe = 400)
    {
        Coroutine routine = Coroutine.Start(Pan(instance.GlobalPosition, pos, time, fixedRate, failsafe));
        while (!routine.done)
            yield return null;
    }

    public static IEnumerator Pan(Vector2 startPos, Vector2 pos, float time, bool fixedRate = true, float failsafe = 400)
    {
        instance.follow = null;
        if (fixedRate)
        {
            Vector2? last = null;
            int lastCount = 0;
            while (failsafe > 0)
            {
                float distSq = instance.GlobalPosition.DistanceSquaredTo(pos);
                // Stops within about 1.05 px of the goal.
                if (distSq <= 1.1F)
                    break;
                // Snapping makes each direction component -1, 0 or 1; time acts as a speed here,
                // and the step shrinks within √3 px, e.g. distSq 1.5 halves it.
                instance.GlobalPosition += instance.GlobalPosition.DirectionTo(pos).Snapped(Vector2.One) * time * Mathf.Clamp(distSq / 3F, 0F, 1F) * Main.deltaTime;

                if (last == instance.GlobalPosition)
                    lastCount++;
                last = instance.GlobalPosition;

                // After more than three frames without moving, the pan exits early and skips the
                // final rounding.
                if (lastCount > 3)
                    yield break;

                failsafe -= Main.deltaTime;
                yield return null;
            }
            // Running out of failsafe time jumps straight to the goal.
            if (failsafe <= 0)
                instance.GlobalPosition = pos;
        }
        else
        {
            float t = 0;
            while (t < time)
            {
                instance.GlobalPosition = startPos.Lerp(pos, t / time);
                yield return null;
                t += Main.deltaTime;
            }
        }

        // Ends on whole-pixel coordinates.
        instance.GlobalPosition = new Vector2(Mathf.Round(pos.X), Mathf.Round(pos.Y));
    }
    #endregion

    #region Direct Action
    public static void SetPos(in Vector2 pos)
    {
        instance.follow = null;
        instance.GlobalPosition = pos;
    }
    #endregion

    #region MISC
    public static Vector2 GetViewportPoint(in Node2D target)
    {
        return target.GetGlobalTransformWithCanvas().Origin / 2;
    }
    #endregion
}
