// Stand-in for BoneLib's player rig.
using UnityEngine;

namespace BoneLib;

public static class Player
{
    // Set by the host; null while there is no player.
    public static Transform Head { get; set; }
}
