// Stand-in for the game's world classes (global namespace): SemiFunc, the game manager and
// director, the level generator and its points, players, the grab beam, sounds and the game's
// prefabs, written for this project from what the plug-in calls. The host (example/ or a test)
// lays the level, adds the players and picks single player or multiplayer, host or client.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Game classes answer the plug-in from shared static state: LevelGenerator.Instance, which Awake
/// sets; PlayerAvatar.all, which Awake fills and OnDestroy empties; and GameManager.gameMode, which
/// IsMultiplayer reads. PlayerAvatar reads isLocal, and looks up its tumble, health, view and
/// camera, only in Awake, so these must be in place before the object is activated. EnemySpawn
/// scores each non-truck level point by its distance to the nearest player and passes the point
/// with the largest score to EnemyTeleported. With no players, every point scores float.MaxValue
/// and the first one is kept. GameAssets.Load checks Missing first, then its cache, then builds a
/// known path once through Engine.Asset, and gives null for any other path. PlayerHealth clamps
/// health at 0 and marks the avatar dead there, while PlayerTumble counts as tumbling until a
/// stored Time.time deadline passes.
/// </summary>
public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    public static List<PlayerAvatar> PlayerGetList() => new List<PlayerAvatar>(PlayerAvatar.all);
    public static int LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance && enemy ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender != null && info.Sender.IsMasterClient;

    // The game's own spawn: the level point outside the truck that is farthest from the players.
    public static bool EnemySpawn(Enemy enemy)
    {
        var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints.FindAll(p => p && !p.Truck) : null;
        if (points == null || points.Count == 0) return false;
        LevelPoint best = null; float bestD = -1f;
        foreach (var p in points)
        {
            float d = float.MaxValue;
            foreach (var pl in PlayerAvatar.all) d = Math.Min(d, Vector3.Distance(pl.transform.position, p.transform.position));
            if (d > bestD) { bestD = d; best = p; }
        }
        enemy.EnemyTeleported(best.transform.position);
        return true;
    }
}

public class GameManager : MonoBehaviour
{
    // The game's mode: 0 single player, 1 multiplayer.
    public static int gameMode;
    public static bool Multiplayer() => gameMode == 1;
}

public class CameraShake : MonoBehaviour
{
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) { }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { InGameSound, Ambience, MusicEffect, HighFalloff, Footstep, Default }
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
}

// A game sound: its clips and settings. Nothing is heard; what plays is recorded in Played.
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend = 1f, Doppler, ReverbMix, FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public List<Collider> LowPassIgnoreColliders = new List<Collider>();
    public AudioSource Source;
    public static readonly List<(Sound sound, AudioClip clip, Vector3 position)> Played = new List<(Sound, AudioClip, Vector3)>();

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        Played.Add((this, Sounds[UnityEngine.Random.Range(0, Sounds.Length)], position));
        return null;
    }

    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f, float volumeMultiplier = 1f)
    {
        if (!Source) return;
        Source.clip = Sounds.Length > 0 ? Sounds[0] : null;
        Source.volume = playing ? Volume * volumeMultiplier : 0f;
        Source.pitch = Pitch * pitchMultiplier;
    }
}

public class LevelPoint : MonoBehaviour { public bool Truck; }

public class RoomVolume : MonoBehaviour { public bool Truck, Extraction; }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;
    private void Awake() { Instance = this; }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    // A player whose health reaches 0 dies.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        health = Math.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().deadSet = true;
    }
}

public class PlayerTumble : MonoBehaviour
{
    private float tumbleUntil;
    public bool isTumbling => Time.time < tumbleUntil;
    public void TumbleRequest(bool isTumbling, bool playerInput) => tumbleUntil = isTumbling ? Math.Max(tumbleUntil, Time.time + 0.1f) : 0f;
    public void TumbleOverrideTime(float time) => tumbleUntil = Time.time + time;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();
    public bool isLocal, isCrouching, isCrawling, isDisabled, deadSet;
    public string playerName = "Player";
    public Camera localCamera;
    public Vector3 clientCameraPosition;
    public Quaternion clientCameraRotation = Quaternion.identity;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PhotonView photonView;
    // The pushes it was given (no physics moves the player here).
    public Vector3 impulse;

    private void Awake()
    {
        all.Add(this);
        if (isLocal) instance = this;
        tumble = GetComponentInChildren<PlayerTumble>(true);
        playerHealth = GetComponent<PlayerHealth>();
        photonView = GetComponent<PhotonView>();
        localCamera = GetComponentInChildren<Camera>(true);
    }

    private void OnDestroy() { all.Remove(this); }

    public void ForceImpulse(Vector3 force) => impulse += force;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbed;
    private void Awake() { playerAvatar = GetComponentInParent<PlayerAvatar>(true); }

    // The beam takes hold of the object.
    public void Grab(PhysGrabObject o) { grabbed = o; o.playerGrabbing.Add(this); }
    public void ReleaseObject(int photonViewId, float disableTimer) => Release();
    public void OverrideGrabRelease(int photonViewId, float disableTimer) => Release();
    private void Release() { if (grabbed) grabbed.playerGrabbing.Remove(this); grabbed = null; }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private void Awake() { rb = GetComponent<Rigidbody>(); photonView = GetComponent<PhotonView>(); }
}

// The game's prefabs that Resources.Load serves, built the first time they are asked for.
public static class GameAssets
{
    // Paths hidden as if the game had no such prefab.
    public static readonly HashSet<string> Missing = new HashSet<string>();
    private static readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>();
    private static readonly Dictionary<string, Func<GameObject>> builders = new Dictionary<string, Func<GameObject>>
    {
        { "Enemies/Enemy - Valuable Thrower", Rugrat },
        { "Valuables/03 Medium/Valuable Manor Vase", Vase },
    };

    public static UnityEngine.Object Load(string path)
    {
        if (Missing.Contains(path)) return null;
        if (loaded.TryGetValue(path, out var a)) return a;
        return builders.TryGetValue(path, out var build) ? loaded[path] = Engine.Asset(build) : null;
    }

    private static GameObject Child(GameObject parent, string name, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Rugrat()
    {
        int grab = LayerMask.NameToLayer("PhysGrabObject");
        var root = new GameObject("Enemy - Valuable Thrower");
        root.AddComponent<EnemyParent>().difficulty = EnemyParent.Difficulty.Difficulty2;
        var enable = Child(root, "Enable");
        var controller = Child(enable, "Controller", LayerMask.NameToLayer("Enemy"));
        controller.AddComponent<Enemy>();
        controller.AddComponent<EnemyHealth>();
        controller.AddComponent<EnemyStateSpawn>();
        controller.AddComponent<PhotonView>();
        controller.AddComponent<EnemyValuableThrower>();
        controller.AddComponent<EnemyNavMeshAgent>();
        var body = Child(enable, "Rigidbody", grab);
        body.AddComponent<EnemyRigidbody>();
        body.AddComponent<Rigidbody>().mass = 5f;
        body.AddComponent<PhysGrabObject>();
        body.AddComponent<PhotonView>();
        var col = Child(body, "Collider", grab);
        col.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
        col.AddComponent<CapsuleCollider>();
        var visuals = Child(enable, "Visuals");
        visuals.AddComponent<Animator>();
        visuals.AddComponent<EnemyValuableThrowerAnim>();
        Child(visuals, "Vision Transform");
        var mesh = Child(visuals, "Mesh");
        mesh.AddComponent<MeshFilter>();
        mesh.AddComponent<MeshRenderer>();
        var particles = Child(root, "Particles");
        Child(particles, "Bits").AddComponent<ParticleSystem>();
        Child(particles, "Smoke").AddComponent<ParticleSystem>();
        Child(root, "Plane").AddComponent<MeshRenderer>();
        return root;
    }

    private static GameObject Vase()
    {
        var root = new GameObject("Valuable Manor Vase");
        Child(root, "Mesh").AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Manor Vase" };
        return root;
    }
}
