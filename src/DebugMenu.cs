using Godot;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Numerics;
using static Godot.HttpRequest;
using static Items;
using static SaveFile;
using Console = System.Console;

public partial class DebugMenu : LineEdit
{
}
