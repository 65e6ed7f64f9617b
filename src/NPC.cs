/*
 * A scene character that decides on entering the tree whether it exists at all, based on save
 * flags and captured IDs, then runs a list of behaviours chosen by trigger type. Each frame,
 * unless text is showing or an event runs, it starts or repeats an Always behaviour. Interacting
 * or entering its radius picks behaviours with other triggers.
 */
using Godot;
using System;

/// <summary>
/// A generic NPC with customized interaction.
/// </summary>
public partial class NPC : Entity, Interacteable
{
    [Export] public Godot.Collections.Array<SaveFile.Flags> spawn;
    [Export] public Godot.Collections.Array<SaveFile.Flags> despawn;
    [Export] public int[] neededVar;
    [Export] public IDs neededCapture = IDs.None;
    [Export] public Area2D radius;

    [Export] public IBehaviour[] behaviours;
    public IBehaviour current;
    private bool playerIn = false;

    public override void _EnterTree()
    {
        // Check to see if I should spawn in the first place.
        if ((spawn != null && spawn.Count != 0 && !SaveFile.HasFlags(spawn)) || (despawn != null && despawn.Count != 0 && SaveFile.HasFlags(despawn)) || (neededCapture != IDs.None && !SaveFile.current.apprehended.Contains(neededCapture)))
        {
            // Null or empty flag lists skip their check. Freeing here happens before the NPC
            // registers with the room or sets up its behaviours.
            QueueFree();
            return;
        }
        base._EnterTree();
        if (behaviours != null && behaviours.Length != 0)
            for (int i = 0; i < behaviours.Length; i++)
            {
                behaviours[i].parent = this;
                behaviours[i].SetUp();
            }
        Room.current.entities.Add(this);
        // Setup radius trigger, if one exists.
        if (radius != null)
        {
            // The area still detects bodies entering it, but other areas no longer detect this
            // one.
            radius.Monitorable = false;
            radius.BodyEntered += OnTriggerEnter;
            radius.BodyExited += OnTriggerExit;
        }
    }
    public override void _Process(double delta)
    {
        base._Process(delta);
        // Tick stuff
        if (!TextSystem.instance.Visible && Main.inEvent == null && !IsQueuedForDeletion())
        {
            if (current == null)
                GetNext(IBehaviour.Triggers.Always);
            else if (current.trigger == IBehaviour.Triggers.Always)
                current.Do();
            else if (current.trigger == IBehaviour.Triggers.Interact)
                CallDeferred(MethodName.Reset);
            if (behaviours != null)
                for (int i = 0; i < behaviours.Length; i++)
                    behaviours[i].Tick();
        }
    }
    public void Reset()
    {
        current = null;
    }
    public void Interact()
    {
        GetNext(IBehaviour.Triggers.Interact);
    }
    /// <summary>
    /// Finds and assigns next behaviour that meets trigger and event conditions. Goes in reverse order.
    /// </summary>
    private void GetNext(IBehaviour.Triggers trigger)
    {
        if (behaviours == null || behaviours.Length == 0)
        {
            // Unlock player
            if (trigger == IBehaviour.Triggers.Interact)
                Player.instance.canInput = true;
            return;
        }
        // Scanning from the end gives later entries priority. The first match whose needs and
        // limit pass SaveFile.CanDo becomes current and runs once.
        for (int i = behaviours.Length - 1; i >= 0; i--)
            if (behaviours[i].trigger == trigger && (SaveFile.CanDo(behaviours[i].needs, behaviours[i].limit)))
            {
                current = behaviours[i];
                behaviours[i].Do();
                return;
            }
        // Nothing answered the interaction, so the player is unlocked as above.
        if (trigger == IBehaviour.Triggers.Interact)
            Player.instance.canInput = true;
    }
    private void OnTriggerEnter(Node other)
    {
        // Only the body the player currently controls counts, not any body entering the radius.
        if (other == Player.instance.controlling)
            GetNext(IBehaviour.Triggers.Range);
    }
    /// <summary>
    /// Leaving the radius does nothing, so the current behaviour stays as it is.
    /// </summary>
    private void OnTriggerExit(Node other)
    {
    }
}
