/*
 * Plays a short supersonic "crack" sound and flashes a dark screen vignette when a bullet passes
 * close to the player's head. Harmony hooks on Projectile record each bullet's position before its
 * Update and compare it with the position after, giving the segment flown in that frame. The point
 * on that segment nearest the head is tested against the radius and, optionally, a wall raycast. A
 * crack then plays at that point, and the projectile's instance ID is stored so it plays only
 * once. A separate hook, added only when a timeline gun recorder type exists, treats each replayed
 * gunshot as an endless ray from the muzzle. Settings live in MelonPreferences, are edited from a
 * BoneMenu page and are saved on every change.
 */
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(NearMissCrack.Mod), "Near Miss Crack", "1.0.0", null)]

namespace NearMissCrack;

public sealed class Mod : MelonMod
{
    /// <summary>
    /// Lazily filled cache of the crack variations; PlayCrack picks an index 0 to 7 and loads
    /// resource variation index + 1 on first use.
    /// </summary>
    private static readonly AudioClip[] clips = new AudioClip[8];
    private static readonly System.Random soundRandom = new();
    /// <summary>
    /// Instance IDs of projectiles that already cracked; cleared per ID on re-enable and fully on
    /// scene load.
    /// </summary>
    private static readonly HashSet<int> played = new();
    private static MelonPreferences_Entry<float> radius;
    private static MelonPreferences_Entry<float> volume;
    private static MelonPreferences_Entry<bool> enabled;
    private static MelonPreferences_Entry<bool> checkWalls;
    /// <summary>
    /// The counters below, nearestPass and lastObstacle only feed the Test Sound log line and are
    /// never reset; nearestPass keeps the smallest head distance seen in any check.
    /// </summary>
    private static int shotsSeen;
    private static int noTracking;
    private static int pointingAway;
    private static int outsideRadius;
    private static int blocked;
    private static int cracksPlayed;
    private static string lastObstacle = "none";
    private static float nearestPass = float.PositiveInfinity;
    private static AudioClip pistolWizz1;
    private static AudioClip pistolWizz3;
    /// <summary>
    /// Set only when the timeline recorder type, its field and PlayGunSFX are all found, which is
    /// also the only case where OnTimelineShot is patched in, so it is non-null whenever that hook
    /// runs.
    /// </summary>
    private static FieldInfo playbackGunField;
    private static MelonPreferences_Entry<bool> vignetteEnabled;
    private static MelonPreferences_Entry<float> vignetteStrength;
    private static MelonPreferences_Entry<float> vignetteDuration;
    private static RawImage vignetteImage;
    /// <summary>
    /// Seconds of fade remaining; zero means the vignette is idle and OnUpdate does nothing.
    /// </summary>
    private static float vignetteTimeLeft;

    public override void OnInitializeMelon()
    {
        var category = MelonPreferences.CreateCategory("NearMissCrack");
        radius = category.CreateEntry("Radius", 0.75f);
        volume = category.CreateEntry("Volume", 0.8f);
        enabled = category.CreateEntry("Enabled", true);
        var page = Page.Root.CreatePage("Snap!", Color.cyan);
        page.CreateBool("Enabled", Color.white, enabled.Value, value => { enabled.Value = value; MelonPreferences.Save(); });
        page.CreateFloat("Volume", Color.white, volume.Value, 0.05f, 0f, 1f, value => { volume.Value = value; MelonPreferences.Save(); });
        page.CreateFloat("Radius (m)", Color.white, radius.Value, 0.25f, 0.25f, 5f, value => { radius.Value = value; MelonPreferences.Save(); });
        checkWalls = category.CreateEntry("CheckWalls", true);
        page.CreateBool("Check Walls", Color.white, checkWalls.Value, value => { checkWalls.Value = value; MelonPreferences.Save(); });
        vignetteEnabled = category.CreateEntry("VignetteEnabled", true);
        vignetteStrength = category.CreateEntry("VignetteStrength", 0.65f);
        vignetteDuration = category.CreateEntry("VignetteDuration", 0.22f);
        page.CreateBool("Suppression Vignette", Color.white, vignetteEnabled.Value,
            value => { vignetteEnabled.Value = value; MelonPreferences.Save(); });
        page.CreateFloat("Vignette Strength", Color.white, vignetteStrength.Value, 0.05f, 0f, 0.8f,
            value => { vignetteStrength.Value = value; MelonPreferences.Save(); });
        page.CreateFloat("Vignette Duration", Color.white, vignetteDuration.Value, 0.02f, 0.05f, 1f,
            value => { vignetteDuration.Value = value; MelonPreferences.Save(); });
        page.CreateFunction("Test Vignette", Color.green, TriggerVignette);
        page.CreateFunction("Test Sound", Color.green, () =>
        {
            var head = BoneLib.Player.Head;
            LoggerInstance.Msg($"Test Sound. Projectiles seen: {shotsSeen}. Cracks played: {cracksPlayed}. No tracking: {noTracking}, pointing away: {pointingAway}, outside radius: {outsideRadius}, nearest pass: {nearestPass:F2} m, blocked: {blocked} ({lastObstacle}).");
            if (head != null)
            {
                PlayCrack(head.position + head.right * 0.5f);
            }
        });
        // The prefix stores the pre-Update position in Harmony's __state, which Harmony hands to
        // the postfix of the same call, so each frame gets its own start and end point.
        HarmonyInstance.Patch(
            AccessTools.Method(typeof(Projectile), "Update"),
            prefix: new HarmonyMethod(typeof(Mod), nameof(BeforeProjectileUpdate)),
            postfix: new HarmonyMethod(typeof(Mod), nameof(AfterProjectileUpdate)));
        HarmonyInstance.Patch(
            AccessTools.Method(typeof(Projectile), "OnEnable"),
            postfix: new HarmonyMethod(typeof(Mod), nameof(ResetProjectile)));
        // Looked up by name so the mod still loads when this timeline type is absent; both members
        // must resolve before the patch is applied.
        var recorder = AccessTools.TypeByName("Timeline.WorldRecording.Recorders.GunRecorder");
        if (recorder != null)
        {
            playbackGunField = AccessTools.Field(recorder, "playbackGun");
            var gunSfx = AccessTools.Method(recorder, "PlayGunSFX");
            if (playbackGunField != null && gunSfx != null)
            {
                HarmonyInstance.Patch(gunSfx, postfix: new HarmonyMethod(typeof(Mod), nameof(OnTimelineShot)));
                LoggerInstance.Msg("Timeline replay gunshot support enabled.");
            }
        }
        LoggerInstance.Msg("Ready. Open BoneMenu > Snap! > Test Sound.");
    }

    /// <summary>
    /// Replayed shots have no tracked projectile, so the shot is modelled as an unbounded ray along
    /// the muzzle's forward axis, and nothing stops repeat sounds.
    /// </summary>
    private static void OnTimelineShot(object __instance)
    {
        shotsSeen++;
        if (!enabled.Value || volume.Value <= 0f) return;
        var gun = playbackGunField.GetValue(__instance) as Gun;
        var head = BoneLib.Player.Head;
        if (gun == null || gun.firePointTransform == null || head == null) return;

        var muzzle = gun.firePointTransform;
        var forward = muzzle.forward;
        var alongShot = Vector3.Dot(head.position - muzzle.position, forward);
        // A non-positive projection means the head is level with or behind the muzzle.
        if (alongShot <= 0f) return;

        var pass = muzzle.position + forward * alongShot;
        var distance = Vector3.Distance(head.position, pass);
        nearestPass = Mathf.Min(nearestPass, distance);
        if (distance > radius.Value) return;

        // The ray starts 0.25 m past the muzzle and stops radius + 0.25 m before the pass point,
        // so the player's own colliders near the pass are not hit; e.g. alongShot 10, radius 0.75
        // gives a 9 m ray covering 0.25 m to 9.25 m.
        var wallRayLength = Mathf.Max(0f, alongShot - radius.Value - 0.25f);
        if (checkWalls.Value && wallRayLength > 0f && Physics.Raycast(
                muzzle.position + forward * 0.25f,
                forward,
                wallRayLength,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore))
        {
            return;
        }

        var played = IsPistol(gun) ? PlayPistolWizz(pass) : PlayCrack(pass);
        if (played)
        {
            cracksPlayed++;
            TriggerVignette();
            if (cracksPlayed <= 5) MelonLogger.Msg($"Timeline near-miss crack played at {distance:F2} m.");
        }
    }

    /// <summary>
    /// Runs when a projectile is enabled; removing its ID lets a re-enabled object with the same ID
    /// crack again.
    /// </summary>
    private static void ResetProjectile(Projectile __instance)
    {
        played.Remove(__instance.GetInstanceID());
        shotsSeen++;
    }

    private static void BeforeProjectileUpdate(Projectile __instance, out Vector3 __state)
    {
        __state = __instance.transform.position;
    }

    private static void AfterProjectileUpdate(Projectile __instance, Vector3 __state)
    {
        // Projectiles that already cracked are skipped for the rest of their flight.
        if (!enabled.Value || volume.Value <= 0f || played.Contains(__instance.GetInstanceID()))
        {
            return;
        }
        var head = BoneLib.Player.Head;
        if (head == null) { noTracking++; return; }

        var end = __instance.transform.position;
        var path = end - __state;
        var pathSqr = path.sqrMagnitude;
        // Skips frames where the bullet barely moved, which also keeps the division by pathSqr
        // below away from zero.
        if (pathSqr < 0.000001f) return;

        var along = Vector3.Dot(head.position - __state, path);
        if (along <= 0)
        {
            pointingAway++;
            return;
        }

        // Projects the head onto the segment and clamps to its ends; e.g. start (0,0,0), end
        // (0,0,10), head (0.5,0,4): along 40, pathSqr 100, factor 0.4, pass (0,0,4), distance 0.5
        // m, inside the default 0.75 m radius.
        var pass = __state + path * Mathf.Clamp01(along / pathSqr);
        var distance = Vector3.Distance(head.position, pass);
        nearestPass = Mathf.Min(nearestPass, distance);
        if (distance > radius.Value)
        {
            outsideRadius++;
            return;
        }

        var direction = pass - __state;
        var distanceToPass = direction.magnitude;
        // Casts from the frame's start point to the pass point on the projectile's own collision
        // layers, ignoring triggers, so geometry between them suppresses the sound.
        if (checkWalls.Value && distanceToPass > 0.001f && Physics.Raycast(
                __state, direction / distanceToPass, out var hit, distanceToPass,
                __instance.collisionLayers, QueryTriggerInteraction.Ignore))
        {
            blocked++;
            lastObstacle = hit.collider == null ? "unknown" : hit.collider.name;
            return;
        }

        // The ID is recorded only when a sound really played, so a failed clip load leaves later
        // frames free to retry.
        if (PlayCrack(pass))
        {
            played.Add(__instance.GetInstanceID());
            cracksPlayed++;
            TriggerVignette();
            if (cracksPlayed <= 5) MelonLogger.Msg($"Near Miss Crack played for projectile at {distance:F2} m.");
        }
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // The vignette canvas is an ordinary scene object, so it goes with the old scene; clearing
        // the reference makes EnsureVignette build a fresh one.
        played.Clear();
        vignetteImage = null;
    }

    public override void OnUpdate()
    {
        if (vignetteTimeLeft <= 0f || vignetteImage == null)
            return;
        // Unscaled time keeps the fade length independent of Time.timeScale.
        vignetteTimeLeft = Mathf.Max(0f, vignetteTimeLeft - Time.unscaledDeltaTime);
        var t = vignetteDuration.Value <= 0f ? 0f : vignetteTimeLeft / vignetteDuration.Value;
        // Smoothstep of the remaining fraction eases the fade; e.g. t 0.25 gives 0.156 of full
        // strength.
        t = t * t * (3f - 2f * t);
        vignetteImage.color = new Color(1f, 1f, 1f, vignetteStrength.Value * t);
    }

    /// <summary>
    /// Each call restarts the fade at full strength, so rapid near misses keep the vignette up
    /// instead of stacking.
    /// </summary>
    private static void TriggerVignette()
    {
        if (!vignetteEnabled.Value || vignetteStrength.Value <= 0f)
            return;
        if (!EnsureVignette())
            return;
        vignetteTimeLeft = Mathf.Max(0.05f, vignetteDuration.Value);
        vignetteImage.color = new Color(1f, 1f, 1f, vignetteStrength.Value);
    }

    /// <summary>
    /// Builds the overlay once per scene and returns false while there is no main camera, so the
    /// trigger is skipped rather than queued.
    /// </summary>
    private static bool EnsureVignette()
    {
        if (vignetteImage != null)
            return true;
        var camera = Camera.main;
        if (camera == null)
            return false;
        var canvasObject = new GameObject("NearMissCrack Vignette");
        var canvas = canvasObject.AddComponent<Canvas>();
        // Screen-space-camera at 0.3 m with the highest sorting order draws the overlay in front
        // of other canvases on that camera.
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = camera;
        canvas.planeDistance = 0.3f;
        canvas.sortingOrder = short.MaxValue;
        var imageObject = new GameObject("NearMissCrack Vignette Image");
        imageObject.transform.SetParent(canvasObject.transform, false);
        vignetteImage = imageObject.AddComponent<RawImage>();
        vignetteImage.rectTransform.anchorMin = Vector2.zero;
        vignetteImage.rectTransform.anchorMax = Vector2.one;
        vignetteImage.rectTransform.offsetMin = Vector2.zero;
        vignetteImage.rectTransform.offsetMax = Vector2.zero;
        vignetteImage.texture = CreateVignetteTexture();
        // Starts fully transparent and ignores raycasts, so the idle overlay is neither visible
        // nor in the way of UI pointers.
        vignetteImage.raycastTarget = false;
        vignetteImage.color = new Color(1f, 1f, 1f, 0f);
        return true;
    }

    /// <summary>
    /// Black texture whose alpha rises from clear in the middle to opaque at the borders.
    /// </summary>
    private static Texture2D CreateVignetteTexture()
    {
        const int size = 128;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var pixels = new Il2CppStructArray<Color>(size * size);
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Pixel centres are mapped to -1..1; round is radial distance scaled so corners
                // reach 1, square is the larger axis offset, and edge blends them 55% toward the
                // square shape.
                var nx = (x + 0.5f) / size * 2f - 1f;
                var ny = (y + 0.5f) / size * 2f - 1f;
                var round = Mathf.Sqrt(nx * nx + ny * ny) / 1.41421356f;
                var square = Mathf.Max(Mathf.Abs(nx), Mathf.Abs(ny));
                var edge = Mathf.Lerp(round, square, 0.55f);
                // Edge values below 0.08 are clear and above 0.88 opaque; e.g. the middle of a
                // side (1,0) has round 0.707 and square 1, edge 0.868, so alpha is close to 1; the
                // final power 0.62 lifts the in-between values.
                var alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.88f, edge));
                pixels[y * size + x] = new Color(0f, 0f, 0f, Mathf.Pow(alpha, 0.62f));
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static bool PlayCrack(Vector3 position)
    {
        int soundIndex = soundRandom.Next(0, clips.Length);
        // A missing resource leaves the slot null, so loading is retried the next time that index
        // is drawn.
        if (clips[soundIndex] == null) clips[soundIndex] = CreateJsrsCrack(soundIndex + 1);
        var clip = clips[soundIndex];
        if (clip == null) { MelonLogger.Error("Near Miss Crack could not create its audio clip."); return false; }

        var audioObject = new GameObject("Snap! Audio") { transform = { position = position } };
        var source = audioObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        // Full volume holds out to at least 6 m and fades linearly over the next 20 m, so the
        // listener near the pass point always hears it at the set volume.
        source.minDistance = Mathf.Max(6f, radius.Value + 1f);
        source.maxDistance = source.minDistance + 20f;
        source.volume = Mathf.Clamp01(volume.Value);
        source.Play();
        // The temporary object is destroyed just after the clip ends.
        Object.Destroy(audioObject, clip.length + 0.1f);
        return true;
    }

    private static bool PlayPistolWizz(Vector3 position)
    {
        // Variation 3 is chosen about one time in five, variation 1 otherwise; each is loaded on
        // first need and retried while null.
        bool third = soundRandom.NextDouble() < 0.2;
        if (third)
        {
            pistolWizz3 ??= CreateClip("NearMissCrack.JsrsWizz3.pcm", "Crack", 44100);
        }
        else
        {
            pistolWizz1 ??= CreateClip("NearMissCrack.JsrsWizz1.pcm", "Crack", 44100);
        }
        var clip = third ? pistolWizz3 : pistolWizz1;
        if (clip == null)
            return false;

        var audioObject = new GameObject("Snap! Pistol Wizz") { transform = { position = position } };
        var source = audioObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = Mathf.Max(6f, radius.Value + 1f);
        source.maxDistance = source.minDistance + 20f;
        source.volume = Mathf.Clamp01(volume.Value);
        source.Play();
        Object.Destroy(audioObject, clip.length + 0.1f);
        return true;
    }

    /// <summary>
    /// Checks the gun's transform and every ancestor, lower-cased, for any of the listed
    /// substrings.
    /// </summary>
    private static bool IsPistol(Gun gun)
    {
        for (var transform = gun.transform; transform != null; transform = transform.parent)
        {
            var name = transform.name.ToLowerInvariant();
            if (name.Contains("pistol") || name.Contains("handgun") || name.Contains("glock") ||
                name.Contains("beretta") || name.Contains("1911") || name.Contains("revolver") ||
                name.Contains("magnum") || name.Contains("deagle") || name.Contains("m9") || name.Contains("usp"))
            {
                return true;
            }
        }

        return false;
    }

    private static AudioClip CreateJsrsCrack(int variation) => CreateClip($"NearMissCrack.JsrsCrack{variation}.pcm", "Crack", 44100);

    /// <summary>
    /// Reads the embedded resource as consecutive little-endian signed 16-bit samples, one per two
    /// bytes, scaled by 1/32768 into -1..1 and stored as a mono clip at the given rate; returns
    /// null if the resource is absent or SetData fails.
    /// </summary>
    private static AudioClip CreateClip(string resourceName, string clipName, int sampleRate)
    {
        using var stream = typeof(Mod).Assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return null;
        using var reader = new BinaryReader(stream);
        var samples = new Il2CppStructArray<float>(stream.Length / 2);
        for (var i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
        var clip = AudioClip.Create(clipName, samples.Length, 1, sampleRate, false);
        return clip.SetData(samples, 0) ? clip : null;
    }
}
