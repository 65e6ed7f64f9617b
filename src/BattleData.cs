/*
 * Godot resource exposing an inspector-editable array of enemy Battlers.
 */
using Godot;

[GlobalClass]
public partial class BattleData : Resource
{
    [Export] public Battlers[] enemies;
}
