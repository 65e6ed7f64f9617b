/*
 * Runs one card of a memory game: interacting with an unflipped card while the parent game is
 * running flips it to show frame id. The first card of a pair adds its id to parent.flipped and
 * stores itself in parent.last. The second card either matches that id and is added too, or costs
 * a life, after which both cards flip back to frame 0. The game ends once 18 ids are recorded or
 * lives reach 0.
 */
using Godot;
using System.Collections;

public partial class MemGameCards : Area2D, Interacteable
{
    MemoryGame parent;
    public int id = 1;
    public Sprite2D sprite;

    public bool flipped;

    public override void _Ready()
    {
        // The card area sits under its Sprite2D, which in turn sits under the MemoryGame node.
        sprite = GetParent<Sprite2D>();
        parent = sprite.GetParent<MemoryGame>();
    }

    public void Reset()
    {
        flipped = false;
        // Flips back to frame 0, playing the flip sound.
        Coroutine.Start(FlipAnim(0));
    }

    public void Interact()
    {
        if (parent.running && !flipped)
        {
            Main.inEvent = Coroutine.Start(FlipCard());
        }
        // Input is handed back whether or not a flip started.
        Player.instance.canInput = true;
    }

    IEnumerator FlipCard()
    {
        Party.StopMoving(true);
        Coroutine c = Coroutine.Start(FlipAnim(id));
        while (!c.done) yield return null;
        if (parent.last != null)
        {
            // The first card's id is already in the list, so a match is simply an equal id.
            if (!parent.flipped.Contains(id))
            {
                Audio.PlaySound("snd_error.wav");
                float t = 0;
                while (t < 30)
                {
                    yield return null;
                    t += Main.deltaTime;
                }
                parent.lives--;
                parent.last.Reset();
                // The last entry is the first card's id, so the mismatched pair leaves no trace in
                // the list.
                parent.flipped.RemoveAt(parent.flipped.Count - 1);
                t = 0;
                while (t < 30)
                {
                    yield return null;
                    t += Main.deltaTime;
                }
                c = Coroutine.Start(FlipAnim(0));
                while (!c.done) yield return null;
            }
            else
            {
                Audio.PlaySound("snd_shineselect.wav");
                parent.flipped.Add(id);
                flipped = true;
            }
            parent.last = null;
            // Each matched pair adds its id twice, so 18 entries means nine pairs.
            if (parent.flipped.Count == 18 || parent.lives == 0)
            {
                float i = 0;
                while (i < 30)
                {
                    yield return null;
                    i += Main.deltaTime;
                }
                // EndGame receives true only when all pairs were found.
                Main.inEvent = Coroutine.Start(parent.EndGame(parent.flipped.Count == 18));
            }
        }
        else
        {
            parent.flipped.Add(id);
            flipped = true;
            parent.last = this;
        }
    }

    public IEnumerator FlipAnim(int changeTo, bool noSound = false)
    {
        if (!noSound) Audio.PlaySound("snd_wing_ch1.wav", 1.1f);
        float t = 0, duration = 10;
        while (t < duration)
        {
            // Squashes the sprite horizontally from 1 to 0 over 10 units of Main.deltaTime, then
            // swaps the frame at its narrowest point.
            sprite.Scale = new(Mathf.Lerp(1, 0, (t / duration)), 1);
            yield return null;
            t += Main.deltaTime;
        }
        sprite.Frame = changeTo;
        t = 0;
        duration = 10;
        while (t < duration)
        {
            sprite.Scale = new(Mathf.Lerp(0, 1, (t / duration)), 1);
            yield return null;
            t += Main.deltaTime;
        }
        // The loop stops before t reaches duration, so the scale is set to exactly one here.
        sprite.Scale = Vector2.One;
    }
}
