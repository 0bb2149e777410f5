// Stand-in for the game's replay recorder, which Mod.cs looks up by name.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;

namespace Timeline.WorldRecording.Recorders;

public sealed class GunRecorder
{
    // Host: the gun that the replay fires.
    public Gun playbackGun;

    // Plays the gun's own shot in the game; the stand-in has no sound of its own. Kept out of line
    // for Harmony.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayGunSFX() { }
}
