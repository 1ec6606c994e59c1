using System.Media;
using System.Speech.Synthesis;

namespace Gates.Desktop;

/// <summary>How a warning step is heard on this PC: not at all, as a system sound, or as the sound
/// followed by the step's sentence spoken aloud.</summary>
public enum WarningAudioMode
{
    None,
    Sound,
    Voice,
}

/// <summary>The Windows sounds a warning can use (the sound picker lists them in this order).</summary>
public enum WarningSystemSound
{
    Asterisk,
    Beep,
    Exclamation,
    Hand,
    Question,
}

/// <summary>This PC's choice of warning audio; a local preference (<see cref="SoundPreferences"/>).</summary>
public sealed record WarningAudioSettings(WarningAudioMode Mode, WarningSystemSound Sound)
{
    public static WarningAudioSettings Default { get; } = new(WarningAudioMode.Sound, WarningSystemSound.Asterisk);
}

/// <summary>Plays a warning step: the chosen sound, then, in voice mode, the sentence. A PC without
/// sound or speech says so through <see cref="PlaybackFailed"/> and keeps its visual warnings.</summary>
public sealed class WarningAudio
{
    private SpeechSynthesizer? _voice;

    public event Action<string>? PlaybackFailed;

    public void Play(WarningAudioSettings settings, string detail)
    {
        if (settings.Mode == WarningAudioMode.None) return;
        try
        {
            SoundFor(settings.Sound).Play();
            if (settings.Mode != WarningAudioMode.Voice || string.IsNullOrWhiteSpace(detail)) return;
            _voice ??= CreateVoice();
            // The sentence waits for the one before it rather than talking over it.
            _voice.SpeakAsync(detail);
        }
        catch (Exception error) when (error is InvalidOperationException or PlatformNotSupportedException
            or System.ComponentModel.Win32Exception or System.Runtime.InteropServices.COMException)
        {
            Failed(error);
        }
    }

    private SpeechSynthesizer CreateVoice()
    {
        var voice = new SpeechSynthesizer();
        voice.SetOutputToDefaultAudioDevice();
        // Speech runs on after Play returns; its failures arrive here.
        voice.SpeakCompleted += (_, completed) =>
        {
            if (completed.Error is { } error) Failed(error);
        };
        return voice;
    }

    private void Failed(Exception error)
    {
        DesktopLog.Warning("WarningAudio", "The warning could not be heard.", error);
        PlaybackFailed?.Invoke(Gates.Core.GatesCopy.WarningAudioFailed);
    }

    private static SystemSound SoundFor(WarningSystemSound sound) => sound switch
    {
        WarningSystemSound.Beep => SystemSounds.Beep,
        WarningSystemSound.Exclamation => SystemSounds.Exclamation,
        WarningSystemSound.Hand => SystemSounds.Hand,
        WarningSystemSound.Question => SystemSounds.Question,
        _ => SystemSounds.Asterisk,
    };
}
