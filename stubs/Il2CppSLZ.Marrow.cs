// Stand-in for the game's projectile and gun (Il2CppSLZ.Marrow). The patched methods are kept out of
// line, since Harmony's patches do not run through a call that the JIT inlined.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public sealed class Projectile : Component
{
    public LayerMask collisionLayers = Physics.DefaultRaycastLayers;
    // Host: metres a second, set when the pool fires the projectile.
    public Vector3 velocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => transform.position += velocity * Time.unscaledDeltaTime;

    // What the engine calls when the pool enables the projectile.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() { }
}

public sealed class Gun : Component
{
    public Transform firePointTransform;
}
