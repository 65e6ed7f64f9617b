/*
 * Defines an editor-exported Godot resource for NPC behaviour settings (auto-start, trigger,
 * needed and limiting flags), with empty virtual hooks for subclasses to override.
 */
using Godot;
using System;
using static SaveFile;

[GlobalClass]
public partial class IBehaviour:Resource
{
    ///<Enum="Triggers">When should this behaviour activate</Enum>
[Export(PropertyHint.None,"")]
    public bool autoStart;
    [Export(PropertyHint.None,"")]
    public Triggers trigger{get;set;}
    ///<param name="Needs">Flags on which this behavior will activate
    [Export(PropertyHint.None,"")]
    public Godot.Collections.Array<Flags> needs{get;set;}
    [Export(PropertyHint.None,"")]
    public Godot.Collections.Array<Flags> limit{get;set;}
    /// <summary>
    /// Not exported, so it is not stored with the resource and must be assigned in code.
    /// </summary>
    public NPC parent{get;set;}
    public virtual void SetUp(){}
    public virtual void Do(){}
    public virtual void Tick(){}

    /// <summary>
    /// Exported enums are saved as their integers, so renumbering these changes the meaning of
    /// existing resources.
    /// </summary>
    public enum Triggers
    {
        Always = 0,
        Interact = 1,
        Range = 2,
    }
}
