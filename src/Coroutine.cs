/*
 * Runs IEnumerator routines cooperatively from a static list. Start registers a routine, and each
 * DoLoop call advances every routine whose physics flag matches the tick. A yielded IEnumerator is
 * started as a child, and the parent waits until the child is done. A routine ends when it runs
 * out, when its caller node is no longer valid, or when Stop is called; Finish sets done and calls
 * onEnd.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Godot;

public class Coroutine
{
    public IEnumerator enumerator;
    private Coroutine interrupt = null;
    public bool done = false;
    /// <summary>
    /// When set, the routine ends once caller is no longer a valid instance.
    /// </summary>
    private bool hasCaller = false;
    private bool physics = false;
    public Node caller;
    public Action onEnd;
    /// <summary>
    /// What the routine has still to run; null once it is done.
    /// </summary>
    public IEnumerator next => done ? null : enumerator;
    private static List<Coroutine> coroutines = new List<Coroutine>();
    private static List<Coroutine> stop = new List<Coroutine>();
    /// <summary>
    /// With tickNow, the first step runs right away instead of waiting for the next DoLoop.
    /// </summary>
    public static Coroutine Start(IEnumerator enumerator, Node caller = null, bool inPhysics = false, bool tickNow = false)
    {

        Coroutine c = new Coroutine
        {
            enumerator = enumerator,
            caller = caller,
            hasCaller = caller != null,
            physics = inPhysics,
        };

        coroutines.Add(c);
        
        if (tickNow)
            enumerator.MoveNext();
            

        return c;
    }
    /// <summary>
    /// Drops every routine without setting done or calling onEnd.
    /// </summary>
    public static void Clear()
    {
        coroutines.Clear();
        stop.Clear();
    }
    /// <summary>
    /// Neither path calls onEnd; a deferred stop is applied at the start of the next non-physics
    /// DoLoop.
    /// </summary>
    public static void Stop(Coroutine routine, bool now = false)
    {
        if (routine == null) return;
        if (now)
        {
            routine.done = true;
            coroutines.Remove(routine);
        }
        else
            stop.Add(routine);
    }
    public static void DoLoop(bool physicsTick = false)
	{
        if (!physicsTick && stop.Count > 0)
        {
            for (int i = stop.Count - 1; i >= 0; i--)
            {
                stop[i].done = true;
                coroutines.Remove(stop[i]);
                stop.RemoveAt(i);
            }
        }

		if (coroutines.Count == 0) return;

		// Walking backwards lets Finish remove the current index, and lets routines started during
		// the pass be appended without being visited in it.
		for (int i = coroutines.Count-1; i >= 0; i--)
		{
			if (physicsTick == coroutines[i].physics)
			{
				// While a child runs, the parent is skipped; once the child is done, the parent
				// resumes in the same tick.
				if (coroutines[i].interrupt != null)
				{
					if (!coroutines[i].interrupt.done) continue;
					else coroutines[i].interrupt = null;
				}
				else if (coroutines[i].enumerator.Current != null)
				{
					if (coroutines[i].enumerator.Current is IEnumerator ie)
					{
						// The child has no caller and is not in physics, so it advances on
						// non-physics ticks even when the parent is a physics routine.
						coroutines[i].interrupt = Start(ie);
						continue;
					}
				}

				// A freed caller ends the routine before MoveNext is tried.
				if (coroutines[i].hasCaller && GodotObject.IsInstanceValid(coroutines[i].caller) == false || coroutines[i].enumerator.MoveNext() == false)
					Finish(i);
			}
		}
	}
    static void Finish(int index)
    {
		if (index >= coroutines.Count) return;
		coroutines[index].done = true;
		coroutines[index].onEnd?.Invoke();
		coroutines.RemoveAt(index);
    }
    public static IEnumerator Wait(float frames)
    {
        // Yields until the accumulated Main.deltaTime reaches frames.
        for (float i = 0; i < frames; i += Main.deltaTime)
			yield return null;
    }
	/// <summary>
	/// Checks the signal awaiter on every tick and ends once it has completed.
	/// </summary>
	public static IEnumerator WaitSignal(StringName signal, Node emitter)
    {
		var wait = emitter.ToSignal(emitter, signal);
		while (!wait.IsCompleted) yield return null;
    }
}
