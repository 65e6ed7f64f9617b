/*
 * Shows an enemy's speech bubble in battle, typing its text one character per frame with a voice
 * bleep. SetText sizes and places the bubble from the caller and its BattleBlurbs settings, then
 * picks the sound. Each confirm press first reveals all text, then steps through source.sequence
 * if it has entries, and finally sets finished, which stops all further processing.
 */
using Godot;
using System;

public partial class BattleBlurb : Control
{
    [Export] public RichTextLabel text;
    [Export] AudioStreamPlayer bleep;
    [Export] Control tail;
    public bool doInput = true;
    public BattleBlurbs source;
    public Battlers caller;
    public bool finished;
    int? sequence = null;

    static readonly Vector2 sizeFix = new(1.2f, 1.1f);
    public override void _Process(double delta)
    {
        if (finished) return;

        if (doInput && Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
        {
            if (text.VisibleRatio < 1)
            {
                text.VisibleCharacters = 9999;
                if (bleep.Playing)
                    bleep.Stop();
            }
            else if (source.sequence?.Length > 0)
            {
                // On the first press sequence is null, so this comparison is false and the else
                // branch starts it at 0.
                if (sequence >= source.sequence.Length)
                    finished = true;
                else
                {
                    sequence ??= 0;
                    // SetText runs before the increment, so its voice lookup uses the entry being
                    // shown.
                    SetText(source.sequence[(int)sequence]);
                    sequence++;
                }
            }
            else
                finished = true;
        }
        else if (text.VisibleRatio < 1)
            text.VisibleCharacters++;
        else if (bleep.Playing)
            bleep.Stop();
    }
    public static bool HasBlurb(Entity.IDs eid) =>
        BattleDR.blurbText.TryGetValue(eid, out var blurb) && blurb.Length != 0;
    public void SetText(in string textString, bool flip = false)
    {
        var size = source.size;
        // Lengths are compared, not each axis, so a smaller overall size falls back to the
        // caller's default bubble size.
        if (size.LengthSquared() < caller.defaultBubbleSize.LengthSquared())
            size = caller.defaultBubbleSize;
        if (caller.entity.blurbPos != null) Position = new(0, 0);
        else GlobalPosition = caller.entity.GlobalPosition + caller.center + new Vector2(-20 + Mathf.Min(source.offset.X, size.X / -2), source.offset.Y);
        text.Text = textString;
        var patchRect = (Control)GetChild<NinePatchRect>(0);
        patchRect.OffsetLeft = -size.X * source.sizeMult.X;
        // Half height is whichever is larger, text lines or configured size: 3 lines give 26.25,
        // while a size of 40 with multiplier 1 gives 40, so offsets become -20 and 20.
        float offsetDown = Mathf.Max(text.GetLineCount() * 8.75f, size.Y * source.sizeMult.Y) / 2;
        patchRect.OffsetTop = -offsetDown;
        patchRect.OffsetBottom = offsetDown;
        text.VisibleCharacters = 0;
        text.SetDeferred(PropertyName.Size, text.GetParent<Control>().Size * 1.95f);
        text.SetDeferred(PropertyName.Scale, text.Scale * source.textScale);
        var voiceSource = source;
        if (sequence != null)
            voiceSource = caller.blurbs[source.sequence[(int)sequence]];
        // The blurb's own sound must be longer than 2 characters to win; otherwise the caller's
        // sound, then the default bleep, is used.
        string sound = voiceSource.diagSound?.Length > 2 ? voiceSource.diagSound : caller.diagSound?.Length > 0 ? caller.diagSound : null;
        if (sound != null)
        {
            float pitch = 1;
            TextSystem.AssignBleep(sound, ref pitch, bleep);
        }
        else bleep.Stream = TextSystem.defaultBleep;
        if (flip)
        {
            tail.SetAnchorsPreset(LayoutPreset.CenterLeft, true);
            tail.RotationDegrees = 180;
        }
        bleep.Play();
    }
    /// <summary>
    /// An "@" in the stored text becomes a line break.
    /// </summary>
    public void SetText(in int id = -1, bool flip = false) => SetText(BattleDR.blurbText[caller.id][id].Replace("@", "\n"), flip);
}
