using System.Collections;
using Godot;

public class GameOver
{
    private static readonly AudioStream goTheme = GD.Load<AudioStream>("res://Audio/Music/gameover_yellow.ogg");
    public static bool repeatable;
    public static GameOver instance;
    private static RichTextLabel[] text;
    private static PackedScene opt = GD.Load<PackedScene>("res://Objects/UI/GameOverOpt.tscn");

    /// <summary>
    /// Runs as a coroutine, so the caller must step it once per frame; every wait below yields
    /// until enough Main.deltaTime has built up.
    /// </summary>
    public static IEnumerator DoGameOver(Vector2? soulPos = null)
    {
        var over = GD.Load<PackedScene>("res://Room/GameOver/GameOverScreen.tscn").Instantiate();
        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(over);
        var soul = FirstChildOfType<Sprite2D>(over);
        soul.Visible = false;
        CameraController.Transition(Main.colorBlack);
        Audio.music.StreamPaused = true;
        // Two choices while there is something to go back to: the lost battle, or else the last
        // save of this file. With neither, only the way back to the title is left.
        int choices = BattleDR.reloadStats != null || FileAccess.FileExists("user://Save" + SaveFile.current.slot + ".dat") ? 2 : 1;

        if (soulPos == null)
        {
            // Without a given soul position, the cursor starts 13 left of and 11 below the
            // sprite's scene position.
            soulPos = new Vector2(soul.Position.X - 13, soul.Position.Y + 11);
        }

        // The screen stays black and the music paused for 30 units of Main.deltaTime before the
        // sprite and theme appear.
        for (float wait = 0; wait < 30; wait += Main.deltaTime)
        {
            yield return null;
        }

        soul.Visible = true;
        var music = FirstChildOfType<AudioStreamPlayer>(over);
        music.Stream = goTheme;
        music.Play();
        var canvas = soul.GetParent();
        var leftOpt = opt.Instantiate<Control>();
        var rightOpt = opt.Instantiate<Control>();
        canvas.AddChild(leftOpt);
        canvas.AddChild(rightOpt);
        leftOpt.Position = new Vector2(-160, -190);
        rightOpt.Position = new Vector2(140, -190);
        FirstChildOfType<RichTextLabel>(leftOpt).Text = Texts.common[125];
        FirstChildOfType<RichTextLabel>(rightOpt).Text = Texts.common[126];
        // One shake pass runs per choice, each after a 90-unit wait.
        for (int i = 1; i <= choices; i++)
        {
            for (float wait = 0; wait < 90; wait += Main.deltaTime)
            {
                yield return null;
            }
            // The screen can be freed while this waits, so stop shaking rather than touch a freed
            // sprite.
            if (!GodotObject.IsInstanceValid(soul))
            {
                yield break;
            }
            // With one choice, the left option takes the title label and the right one is hidden.
            if (choices <= 1)
            {
                FirstChildOfType<RichTextLabel>(leftOpt).Text = Texts.common[126];
                rightOpt.Visible = false;
            }
            var shakePos = soul.Position;
            // Each pass nudges the sprite by up to 0.2 on each axis, so the offset builds up over
            // passes.
            shakePos.X += GD.Randf() * 0.4f - 0.2f;
            shakePos.Y += GD.Randf() * 0.4f - 0.2f;

            soul.Position = shakePos;

            if (i % 2 == 0)
            {
                soul.Position = soul.Position with { X = soul.Position.X - 1 };
            }
        }
        soul.Position += Vector2.Right * 16;

        repeatable = true;

        text = new RichTextLabel[2]
        {
            FirstChildOfType<RichTextLabel>(leftOpt),
            FirstChildOfType<RichTextLabel>(rightOpt)
        };

        soul.Position = soulPos ?? new Vector2(soul.Position.X - 13, soul.Position.Y + 11);
        // The choice starts on the side the soul fell on; a hidden right option means option 0.
        var option = (int)soul.Position.X < 0 || !rightOpt.Visible ? 0 : 1;
        while (true)
        {
            if (Input.IsActionJustPressed(Main.keys[2]))
            {
                option = 0;
            }
            else if (Input.IsActionJustPressed(Main.keys[3]) && rightOpt.Visible)
            {
                option = 1;
            }

            MoveSoul(soul, option);

            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                break;
            }
            yield return null;
        }

        // Each frame moves alpha a share of Main.deltaTime * 0.2 toward zero; it only nears zero,
        // so alpha is forced to zero after the loop.
        while (soul.Modulate.A > 0.01f)
        {
            soul.Modulate = soul.Modulate.Lerp(Colors.Transparent, Main.deltaTime * 0.2f);
            leftOpt.Modulate = leftOpt.Modulate.Lerp(Colors.Transparent, Main.deltaTime * 0.2f);
            rightOpt.Modulate = rightOpt.Modulate.Lerp(Colors.Transparent, Main.deltaTime * 0.2f);
            yield return null;
        }
        soul.Modulate = Colors.Transparent;
        over.QueueFree();
        if (option == 0 && rightOpt.Visible)
        {
            if (BattleDR.reloadStats != null)
            {
                Audio.music.StreamPaused = false;
                Coroutine.Start(BattleDR.Retry());
                yield break;
            }
            // Outside a battle the title loads this file's last save straight away.
            MainMenu.forceReload = SaveFile.current.slot;
        }
        // The scene reload goes back to the title, as the settings' exit does in game.
        CameraController.instance.GlobalPosition = Vector2.Zero;
        Main.tree.ReloadCurrentScene();
    }

    static void MoveSoul(Node2D soul, in int option)
    {
        // Only X eases toward the chosen label's centre; Y stays unchanged.
        soul.Position = soul.Position.Lerp(new Vector2(text[option].Position.X + text[option].PivotOffset.X, soul.Position.Y), Main.deltaTime * 0.2f);
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order, or null when no node
    /// matches.
    /// </summary>
    private static T FirstChildOfType<T>(Node parent) where T : Node
    {
        foreach (var child in parent.GetChildren())
        {
            if (child is T found)
            {
                return found;
            }
            var deeper = FirstChildOfType<T>(child);
            if (deeper != null)
            {
                return deeper;
            }
        }
        return null;
    }
}
