using Godot;
using EventParts;

[GlobalClass]
public partial class DialoguePromptResult : Node {
}
