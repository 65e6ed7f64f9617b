/*
 * Plays music and sound effects through Godot AudioStreamPlayer nodes. Music goes through one
 * shared player, `music`, which must be assigned before ChangeMusic is called. Every ChangeMusic
 * overload ends in a coroutine that fades the playing track to -80 dB and then swaps in the new
 * stream. Each sound effect gets a new player, added deferred under Main.instance. Volumes are
 * taken as linear multipliers and converted to decibels.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public class Audio
{
    public class AudioBlock
    {
        public AudioStream stream;
        public float volume = 1F;
        public float pitch = 1F;
        public string file => stream?.ResourcePath.GetFile();
    }

    /// <summary>
    /// Order matters: the index constants below pick entries from this array by position.
    /// </summary>
    public static readonly AudioStream[] commonSounds = new[]{ GD.Load<AudioStream>("res://Audio/Sounds/snd_menumove.wav"),
                              GD.Load<AudioStream>("res://Audio/Sounds/snd_cantselect.wav"),
                              GD.Load<AudioStream>("res://Audio/Sounds/snd_select.wav"),
                              GD.Load<AudioStream>("res://Audio/Sounds/snd_save.wav"),
    };
    public const int selectSound = 2, scrollSound = 0, buzzerSound = 1, saveSound = 3;

    public static readonly StringName soundBus = "Sound", reverbBus = "Reverb";

    /// <summary>
    /// The node PlaySound puts its players under.
    /// </summary>
    public static Node system => Main.instance;
    public static AudioStreamPlayer music;
    public static AudioStreamPlayer bleep;

    public static readonly AudioBlock criminalTheme = new AudioBlock() { stream = GD.Load<AudioStream>("res://Audio/Music/heatwave_approaching.ogg") };

    /// <summary>
    /// Holds the running music change so that a newer change can stop it before starting its own.
    /// </summary>
    public static Coroutine routine;
    private const string volDb = "volume_db";

    #region music
    public static void ChangeMusic(AudioBlock block, float fadeTime)
    {
        if (block == null)
        {
            // The cast selects the AudioStream overload, so a null block fades the music out and
            // then stops it.
            ChangeMusic((AudioStream)null, fadeTime);
            return;
        }

        ChangeMusic(block.stream, fadeTime, block.volume, block.pitch);
    }

    public static void ChangeMusic(AudioStream music = null, float fadeTime = 0.5F, float volume = 1F, float pitch = 1F)
    {
        // Asking for the stream already loaded does nothing, so the track does not restart; new
        // volume or pitch for that same stream is ignored too.
        if (music == Audio.music.Stream)
            return;

        if (routine?.done == false)
            Coroutine.Stop(routine, true);
        routine = Coroutine.Start(MusChange(music, fadeTime, volume, pitch));
    }

    private static IEnumerator MusChange(AudioStream clip, float time, float volume, float pitch)
    {
        if (music.Playing)
        {
            Tween fade = music.CreateTween();
            fade.TweenProperty(music, volDb, -80, time);

            var finished = fade.ToSignal(fade, Tween.SignalName.Finished);
            // Yields one frame at a time until the tween's Finished signal has produced a result.
            while (finished.GetResult() is null)
            {
                yield return null;
            }
        }

        music.Stream = clip;
        if (clip != null)
        {
            // This restores the volume after the fade left it at -80 dB; for example, a linear 0.5
            // becomes about -6 dB.
            music.VolumeDb = Mathf.LinearToDb(volume);
            music.PitchScale = pitch;
            music.Play();
        }
        else
            music.Stop();
    }
    #endregion

    #region sounds
    public static AudioStreamPlayer PlaySound(AudioBlock block, float volume = 1F, float pitch = 1F, bool loop = false)
    {
        // Block and argument values multiply: block volume 0.5 with volume 0.8 plays at 0.4.
        return PlaySound(block.stream, block.volume * volume, block.pitch * pitch, loop);
    }

    public static AudioStreamPlayer PlaySound(AudioStream clip, float volume = 1F, float pitch = 1F, bool loop = false)
    {
        if (clip is null) return null;
        AudioStreamPlayer player = new AudioStreamPlayer()
        {
            Stream = clip,
            VolumeDb = Mathf.LinearToDb(volume),
            PitchScale = pitch,
            Bus = soundBus,
        };
        // Non-looping players free themselves when done; the caller must free looping ones.
        if (!loop)
            player.Finished += player.QueueFree;
        // Both calls are deferred and queued in order, so the player is added before Play runs;
        // the returned player is not yet in the tree.
        Main.instance.CallDeferred(Node.MethodName.AddChild, player);
        player.CallDeferred(AudioStreamPlayer.MethodName.Play);

        return player;
    }

    public static AudioStreamPlayer PlaySound(StringName name, float volume = 1F, float pitch = 1F, bool loop = false)
    {
        return PlaySound(LoadSound(name), volume, pitch, loop);
    }

    public static AudioStream LoadSound(StringName name)
    {
        // Null, empty or the literal text "null" yields no stream, and PlaySound then returns null
        // without creating a player.
        if (name is null || name.IsEmpty || name == "null") return null;
        return GD.Load<AudioStream>("res://Audio/Sounds/" + name);
    }

    /// <summary>
    /// Frees every player under parent whose sound file name holds name.
    /// </summary>
    public static void StopSoundsWithName(Node parent, string name)
    {
        foreach (Node n in parent.GetChildren())
        {
            // Skips the music player and matches by substring, so "move" would match
            // snd_menumove.wav.
            if (n is AudioStreamPlayer p && p != music && p.Stream?.ResourcePath.GetFile().Contains(name) == true)
                p.QueueFree();
        }
    }

    public static Tween FadeSound(AudioStreamPlayer sound, float time)
    {
        Tween tween = sound.CreateTween();
        // Only lowers the volume; the player keeps playing silently and is neither stopped nor
        // freed.
        tween.TweenProperty(sound, volDb, -80, time);
        return tween;
    }

    public static AudioStreamPlayer WardenHelperSound(float pitch = 1.2F)
    {
        // Loops, so the returned player lasts until something frees it.
        return PlaySound("sillyMoveWWInc.mp3", pitch: pitch, loop: true);
    }
    #endregion
}
