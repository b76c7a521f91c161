// Stand-in for the XNA Framework 3.1 (the README lists its parts): audio that reads no file and
// plays no sound; Cue.Play writes "cue: <name>" to standard output.
using System;

namespace Microsoft.Xna.Framework.Audio
{
    public enum AudioStopOptions { AsAuthored }

    public struct AudioCategory
    {
        public void SetVolume(float volume) { }
        public void Stop(AudioStopOptions options) { }
    }

    public class AudioEngine
    {
        public AudioEngine(string settingsFile) { }

        public AudioCategory GetCategory(string name) { return new AudioCategory(); }
        public void Update() { }
    }

    public class WaveBank
    {
        public WaveBank(AudioEngine audioEngine, string nonStreamingWaveBankFilename) { }
    }

    public class SoundBank
    {
        public SoundBank(AudioEngine audioEngine, string filename) { }

        public Cue GetCue(string name) { return new Cue(name); }
    }

    public class Cue
    {
        string name;

        internal Cue(string name) { this.name = name; }

        public bool IsPlaying { get; private set; }

        public void Play()
        {
            Console.WriteLine("cue: " + name);
            IsPlaying = true;
        }

        public void Stop(AudioStopOptions options) { IsPlaying = false; }
    }
}
