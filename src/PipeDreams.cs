using Godot;
using System.Runtime.Versioning;

public partial class PipeDreams : Node
{
}
