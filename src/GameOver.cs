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
        var s = FirstChildOfType<Sprite2D>(over);
        s.Visible = false;
        CameraController.Transition(Main.colorBlack);
        Audio.music.StreamPaused = true;
        // Two choices while there is something to go back to: the lost battle, or else the last
        // save of this file. With neither, only the way back to the title is left.
        int choices = BattleDR.reloadStats != null || FileAccess.FileExists("user://Save" + SaveFile.current.slot + ".dat") ? 2 : 1;

        if (soulPos == null)
        {
            // Without a given soul position, the cursor starts 13 left of and 11 below the
            // sprite's scene position.
            soulPos = new Vector2(s.Position.X - 13, s.Position.Y + 11);
        }

        // The screen stays black and the music paused for 30 units of Main.deltaTime before the
        // sprite and theme appear.
        for (float wait = 0; wait < 30; wait += Main.deltaTime)
        {
            yield return null;
        }

        s.Visible = true;
        var t = FirstChildOfType<AudioStreamPlayer>(over);
        t.Stream = goTheme;
        t.Play();
        var canvas = s.GetParent();
        var newOpt = opt.Instantiate<Control>();
        var g = opt.Instantiate<Control>();
        canvas.AddChild(newOpt);
        canvas.AddChild(g);
        newOpt.Position = new Vector2(-160, -190);
        g.Position = new Vector2(140, -190);
        FirstChildOfType<RichTextLabel>(newOpt).Text = Texts.common[125];
        FirstChildOfType<RichTextLabel>(g).Text = Texts.common[126];
        // One shake pass runs per choice, each after a 90-unit wait.
        for (int i = 1; i <= choices; i++)
        {
            for (float wait = 0; wait < 90; wait += Main.deltaTime)
            {
                yield return null;
            }
            // The screen can be freed while this waits, so stop shaking rather than touch a freed
            // sprite.
            if (!GodotObject.IsInstanceValid(s))
            {
                yield break;
            }
            // With one choice, the left option takes the title label and the right one is hidden.
            if (choices <= 1)
            {
                FirstChildOfType<RichTextLabel>(newOpt).Text = Texts.common[126];
                g.Visible = false;
            }
            var shakePos = s.Position;
            // Each pass nudges the sprite by up to 0.2 on each axis, so the offset builds up over
            // passes.
            shakePos.X += GD.Randf() * 0.4f - 0.2f;
            shakePos.Y += GD.Randf() * 0.4f - 0.2f;

            s.Position = shakePos;

            if (i % 2 == 0)
            {
                s.Position = s.Position with { X = s.Position.X - 1 };
            }
        }
        s.Position += Vector2.Right * 16;

        repeatable = true;

        text = new RichTextLabel[2]
        {
            FirstChildOfType<RichTextLabel>(newOpt),
            FirstChildOfType<RichTextLabel>(g)
        };

        s.Position = soulPos ?? new Vector2(s.Position.X - 13, s.Position.Y + 11);
        // The choice starts on the side the soul fell on; a hidden right option means option 0.
        var option = (int)s.Position.X < 0 || !g.Visible ? 0 : 1;
        while (true)
        {
            if (Input.IsActionJustPressed(Main.keys[2]))
            {
                option = 0;
            }
            else if (Input.IsActionJustPressed(Main.keys[3]) && g.Visible)
            {
                option = 1;
            }

            MoveSoul(s, option);

            if (Input.IsActionJustPressed(Main.keys[4]))
            {
                break;
            }
            yield return null;
        }

        // Each frame moves alpha a share of Main.deltaTime * 0.2 toward zero; it only nears zero,
        // so alpha is forced to zero after the loop.
        while (s.Modulate.A > 0.01f)
        {
            s.Modulate = s.Modulate.Lerp(Colors.Transparent, Main.deltaTime * 0.2f);
            newOpt.Modulate = newOpt.Modulate.Lerp(Colors.Transparent, Main.deltaTime * 0.2f);
            g.Modulate = g.Modulate.Lerp(Colors.Transparent, Main.deltaTime * 0.2f);
            yield return null;
        }
        s.Modulate = Colors.Transparent;
        over.QueueFree();
        if (option == 0 && g.Visible)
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

    static void MoveSoul(Node2D s, in int option)
    {
        // Only X eases toward the chosen label's centre; Y stays unchanged.
        s.Position = s.Position.Lerp(new Vector2(text[option].Position.X + text[option].PivotOffset.X, s.Position.Y), Main.deltaTime * 0.2f);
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
