/*
 * Runs a BepInEx plugin for a custom monster. At load it binds the config, applies the assembly's
 * Harmony patches, builds the enemy prefab and registers it with REPOLib, so the game's normal
 * monster draw can pick it. Each frame, Update drives three independent ticks. The host may add a
 * bonus copy once per generated level, the debug key can spawn the monster or bring it near, and
 * Lang re-stamps the monster's localized name on live instances. The AI reads the config entries
 * through static fields, so they must be bound before any enemy runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Mannequin;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "zenmelia.repo.mannequin";
    public const string NAME = "Mannequin";
    public const string VERSION = "1.1.2";

    internal const int DefaultTier = 3;
    internal const KeyCode DefaultKey = KeyCode.F4;

    // ---- config (shared with the AI via static fields) ------------------
    internal static ConfigEntry<int> CfgHealth, CfgDamage, CfgHitsToBreak;
    /// <summary>
    /// Bound in BindModConfig; the AI reads these statics directly, so they are null until Awake
    /// has run.
    /// </summary>
    internal static ConfigEntry<float> CfgHoldTime;
    internal static ConfigEntry<float> CfgSight, CfgLoseSight, CfgSearch, CfgSpeed, CfgWanderSpeed, CfgViewAngle, CfgViewRange, CfgGrace;
    internal static ConfigEntry<float> CfgFocusTime, CfgBoredTime, CfgAttackRange, CfgKnockdown, CfgHeavyMass, CfgHeavySpeed, CfgSlamSpeed;
    internal static ConfigEntry<bool> CfgBoredAfterHit;

    internal static Plugin Instance;
    internal static ManualLogSource Log;

    internal static ConfigEntry<int> CfgPoolWeight;  // weight in the normal monster draw: takes the place of a vanilla pick, never adds one (0 = never drawn)
    internal static ConfigEntry<int> CfgSpawnChance; // optional extra copy ON TOP of the normal draw, % (0 = off)
    internal static ConfigEntry<int> CfgDifficulty;  // tier 1..3 (size of the orb it drops)
    internal static ConfigEntry<bool> CfgDebugSpawn;
    internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;

    // Preferred minimum distance between a spawn point and any player.
    internal const float MinPlayerDistance = 15f;

    /// <summary>
    /// Left null when building or registering throws in Awake; BonusSpawnTick and DebugKeyTick test
    /// it and then do nothing for the rest of the session.
    /// </summary>
    internal static EnemySetup Setup;
    internal static GameObject Prefab;
    private static GameObject holder;

    /// <summary>
    /// Binds the behaviour settings under the NAME, Watching, Attack and Counterplay sections.
    /// Out-of-range values are held to each AcceptableValueRange by BepInEx. The three HeavyImpact
    /// values are copied once when this runs, not linked to the entries.
    /// </summary>
    private static void BindModConfig(ConfigFile c)
    {
        CfgHealth      = c.Bind(NAME, "Health", 250, new ConfigDescription("Hit points.", new AcceptableValueRange<int>(10, 3000)));
        CfgSpeed       = c.Bind(NAME, "Speed", 3f, new ConfigDescription("Speed when nobody looks at it while it hunts (m/s).", new AcceptableValueRange<float>(0.5f, 10f)));
        CfgWanderSpeed = c.Bind(NAME, "WanderSpeed", 2f, new ConfigDescription("Speed when it has lost interest and wanders (m/s).", new AcceptableValueRange<float>(0.5f, 10f)));

        CfgViewAngle = c.Bind("Watching", "ViewAngle", 40f, new ConfigDescription("A player freezes it when it is within this angle from the centre of their screen (degrees)...", new AcceptableValueRange<float>(5f, 90f)));
        CfgViewRange = c.Bind("Watching", "ViewRange", 20f, new ConfigDescription("...within this distance (m), with a clear line of sight.", new AcceptableValueRange<float>(3f, 60f)));
        CfgGrace     = c.Bind("Watching", "Grace", 0.3f, new ConfigDescription("Delay before it moves once nobody looks at it (s).", new AcceptableValueRange<float>(0f, 3f)));

        CfgSight        = c.Bind(NAME, "SightRange", 30f, new ConfigDescription("It notices players this far (m) with a clear line of sight from its head; " +
                          "half as far when they crouch, a quarter when they crawl. Within 2 m it feels them (not crawling).", new AcceptableValueRange<float>(5f, 100f)));
        CfgLoseSight    = c.Bind(NAME, "LoseSightTime", 5f, new ConfigDescription("Like the vanilla monsters, it does not know where a hidden player is: unseen this long (s), it goes to where it last saw them...", new AcceptableValueRange<float>(1f, 60f)));
        CfgSearch       = c.Bind(NAME, "SearchTime", 8f, new ConfigDescription("...and loses interest (BoredTime) on arriving there, or after searching this much longer (s).", new AcceptableValueRange<float>(0f, 60f)));
        CfgFocusTime    = c.Bind(NAME, "FocusTime", 40f, new ConfigDescription("Hunts the same player this long (s)...", new AcceptableValueRange<float>(5f, 300f)));
        CfgBoredTime    = c.Bind(NAME, "BoredTime", 30f, new ConfigDescription("...then loses interest this long (s).", new AcceptableValueRange<float>(0f, 300f)));
        CfgBoredAfterHit = c.Bind(NAME, "BoredAfterHit", true, "After a successful hit it also loses interest (fairer than hitting a downed player again).");

        CfgDamage      = c.Bind("Attack", "Damage", 70, new ConfigDescription("Damage of its blow (knocks the player down).", new AcceptableValueRange<int>(0, 200)));
        CfgAttackRange = c.Bind("Attack", "Range", 1.3f, new ConfigDescription("Reach of its blow (m).", new AcceptableValueRange<float>(0.6f, 3f)));
        CfgKnockdown   = c.Bind("Attack", "KnockdownTime", 2.5f, new ConfigDescription("The victim stays down this long (s).", new AcceptableValueRange<float>(0f, 10f)));

        CfgHitsToBreak = c.Bind("Counterplay", "HeavyHitsToBreak", 3, new ConfigDescription("Heavy hits that take it apart: left arm, right arm, then the head.", new AcceptableValueRange<int>(1, 10)));
        CfgHeavyMass   = c.Bind("Counterplay", "HeavyMass", 2f, new ConfigDescription("A heavy hit = a thrown or swung object of at least this mass (kg)...", new AcceptableValueRange<float>(0.1f, 50f)));
        CfgHeavySpeed  = c.Bind("Counterplay", "HeavySpeed", 4f, new ConfigDescription("...hitting it at least this fast (m/s).", new AcceptableValueRange<float>(0.5f, 30f)));
        CfgHoldTime    = c.Bind("Counterplay", "HoldTime", 10f, new ConfigDescription("Frozen, one player can grab and carry it with the beam (it goes limp, like a gnome); it shakes free after this long (s, longer when several players hold it).", new AcceptableValueRange<float>(1f, 120f)));
        CfgSlamSpeed   = c.Bind("Counterplay", "SlamSpeed", 6f, new ConfigDescription("Held with the beam (or thrown less than 1 s ago), slamming it into a wall, the floor or furniture at least this fast (m/s) counts as a heavy hit: a limb breaks. 0 = off.", new AcceptableValueRange<float>(0f, 30f)));

        // sync the static counterplay values read by HeavyImpact
        HeavyImpact.MinMass = CfgHeavyMass.Value;
        HeavyImpact.MinSpeed = CfgHeavySpeed.Value;
        HeavyImpact.SlamSpeed = CfgSlamSpeed.Value;
    }

    /// <summary>
    /// Per-level bookkeeping for BonusSpawnTick: handledLevel is the LevelGenerator already dealt
    /// with, levelReadyTime is -1 until a generated level is first seen, rolled keeps the chance
    /// roll to one per level, and nextSpawnTry spaces spot searches one second apart.
    /// </summary>
    private Harmony harmony;
    private LevelGenerator handledLevel;
    /// <summary>
    /// lastDebugSpawn starts at -10 so the first key press always clears the 0.75 s cooldown.
    /// </summary>
    private float lastDebugSpawn = -10f, levelReadyTime = -1f, nextSpawnTry;
    private bool rolled;

    /// <summary>
    /// The order matters: the spawn settings are bound before building, because Register reads
    /// CfgPoolWeight, and the Harmony patches are in place before any level runs.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0,
            new ConfigDescription("Optional extra copy ON TOP of the level's monsters: chance (%) per level, only if the normal draw did not pick it. 0 = off.", new AcceptableValueRange<int>(0, 100)));
        CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100,
            new ConfigDescription("Weight in the game's normal monster draw: it takes the place of a vanilla pick, never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.",
                new AcceptableValueRange<int>(0, 300)));
        CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", DefaultTier, new ConfigDescription("Enemy tier (1-3): size of the orb it drops. Needs a restart.", new AcceptableValueRange<int>(1, 3)));
        CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false, "Host only: the key brings the Mannequin 4 m in front of you (or spawns it).");
        CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", DefaultKey, "Debug spawn key.");
        BindModConfig(Config);
        Lang.Bind(Config);

        harmony = new Harmony(GUID);
        harmony.PatchAll(typeof(Plugin).Assembly);

        // Build and register at load: REPOLib freezes the enemy list at game start, so a mod loaded later would be ignored otherwise.
        try
        {
            // Kit.Init runs first, then the prefab is built, then registered, because Register
            // puts Prefab into the content's spawn list.
            Kit.Init();
            Prefab = PrefabBuilder.Build();
            Register();
            Log.LogInfo(NAME + " v" + VERSION + " loaded: enemy prefab built and registered with REPOLib.");
        }
        catch (Exception e)
        {
            Log.LogError("Failed to build/register the Mannequin: " + e);
            Setup = null;
        }
    }

    // ------------------------------------------------------------------
    // REPOLib registration.
    // ------------------------------------------------------------------
    private static void Register()
    {
        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = "Enemy - " + NAME;
        Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.status = EnemySetup.Status.Always;
        // Starts empty here; only the EnemyContent below is given the prefab.
        Setup.spawnObjects = new List<PrefabRef>();
        // No level condition: it can be drawn on any level.
        Setup.levelsCompletedCondition = false;
        Setup.levelsCompletedMin = 0;
        Setup.levelsCompletedMax = 10;
        RarityPreset rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = "Mannequin Rarity";
        rarity.chance = Mathf.Max(1f, CfgPoolWeight.Value);
        rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.rarityPreset = rarity;

        EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
        content.name = NAME;
        content.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // These private fields are set by reflection, so the names must match REPOLib's
        // EnemyContent; if one is renamed the lookup fails, the exception is caught in Awake, and
        // Setup is cleared with nothing registered.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Prefab });
        Enemies.RegisterEnemy(content);
    }

    // Hidden holder for prefabs instantiated at runtime (inactive, kept across scenes).
    internal static GameObject Holder
    {
        get
        {
            if (holder == null)
            {
                holder = new GameObject("MannequinPrefabHolder");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder;
        }
    }

    private void Update()
    {
        BonusSpawnTick();
        DebugKeyTick();
        Lang.Tick();
    }

    // Optional extra copy, next to the vanilla monsters (host only, away from players).
    private void BonusSpawnTick()
    {
        if (Setup == null) return;
        LevelGenerator level = LevelGenerator.Instance;
        // Resetting here lets the next level start its own 4 s wait from scratch.
        if (level == null || !level.Generated) { levelReadyTime = -1f; return; }
        // Compared by reference, so each new LevelGenerator instance is processed once.
        if (level == handledLevel) return;

        try
        {
            // Clients and non-level scenes are marked handled at once, so they never roll or
            // spawn.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) { handledLevel = level; return; }
            if (levelReadyTime < 0f) { levelReadyTime = Time.time; rolled = false; nextSpawnTry = 0f; return; }
            // the vanilla spawn pass happens just after generation: wait a little for it
            float waited = Time.time - levelReadyTime;
            if (waited < 4f || Time.time < nextSpawnTry) return;
            nextSpawnTry = Time.time + 1f;

            if (MannequinAI.Existing() != null) { handledLevel = level; return; } // drawn by the normal draw
            if (!rolled)
            {
                rolled = true;
                if (UnityEngine.Random.Range(0, 100) >= CfgSpawnChance.Value) { handledLevel = level; return; }
            }
            // Vector3.zero as the origin turns off the distance limits, so any level point may be
            // chosen.
            if (!TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 pos))
            {
                if (waited < 29f) return; // keep retrying for a while
                handledLevel = level; return; // nothing suitable at all: skip quietly
            }
            handledLevel = level;
            // Set to five seconds ahead just before the spawn, the same way DebugKeyTick does.
            MannequinAI.SkipTeleportUntil = Time.time + 5f;
            Enemies.SpawnEnemy(Setup, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
            Log.LogInfo(string.Format("[{0}] Bonus copy spawned at {1}.", NAME, pos));
        }
        catch (Exception e)
        {
            // Marked handled even on failure, so one throwing level does not log an error every
            // frame.
            handledLevel = level;
            Log.LogError("[Mannequin] Level spawn failed: " + e);
        }
    }

    // A random level point (not in the truck) within [minD, maxD] of "from" (from == zero: no distance limits).
    // Points at least MinPlayerDistance from every player are preferred; from the 46th attempt on any point will do.
    // False if none in 60 attempts.
    internal static bool TryQuietPoint(Vector3 from, float minD, float maxD, out Vector3 pos)
    {
        pos = Vector3.zero;
        List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || points.Count == 0) return false;
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        for (int i = 0; i < 60; i++)
        {
            LevelPoint p = points[UnityEngine.Random.Range(0, points.Count)];
            if (!p || p.Truck) continue; // the truck is an isolated chunk: never spawn there
            Vector3 cand = p.transform.position;
            if (from != Vector3.zero)
            {
                float d = Vector3.Distance(from, cand);
                if (d < minD || d > maxD) continue;
            }
            bool tooClose = false;
            if (players != null)
                foreach (PlayerAvatar pl in players)
                    if (pl && !pl.isDisabled && Vector3.Distance(pl.transform.position, cand) < MinPlayerDistance) { tooClose = true; break; }
            // Attempts 0 to 44 need every active player at least 15 m away. From i = 45 on, a
            // point near players is accepted too.
            if (!tooClose || i >= 45) { pos = cand + Vector3.up * 0.1f; return true; }
        }
        return false;
    }

    /// <summary>
    /// Host-only debug action, limited to one press per 0.75 s of unscaled time so pausing or time
    /// scaling does not affect it. The camera forward is flattened to the horizontal and the target
    /// set 4 m ahead and 0.2 m up. It is snapped to the NavMesh if a point lies within 3 m.
    /// </summary>
    private void DebugKeyTick()
    {
        if (!CfgDebugSpawn.Value || Setup == null) return;
        if (!Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
        if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
        lastDebugSpawn = Time.unscaledTime;
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Log.LogInfo("[Debug] Only the host can spawn the Mannequin."); return; }
            if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null) { Log.LogInfo("[Debug] Spawn key only works inside a level."); return; }
            Transform cam = PlayerAvatar.instance.transform;
            Vector3 ahead = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
            Vector3 pos = cam.position + ahead * 4f + Vector3.up * 0.2f;
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 3f, NavMesh.AllAreas)) pos = hit.position + Vector3.up * 0.1f;
            MannequinAI existing = MannequinAI.Existing();
            if (existing != null)
            {
                // An existing instance is moved rather than a second one spawned.
                existing.DebugBring(pos);
                Log.LogInfo(string.Format("[Debug] {0} brought to {1}.", NAME, pos));
                return;
            }
            MannequinAI.SkipTeleportUntil = Time.time + 5f;
            // The rotation faces -ahead, turning the new monster toward the player who pressed the
            // key.
            Enemies.SpawnEnemy(Setup, pos, Quaternion.LookRotation(-ahead), false);
            // Marks the current level handled, so BonusSpawnTick will not add a bonus copy after a
            // debug spawn.
            handledLevel = LevelGenerator.Instance;
            Log.LogInfo(string.Format("[Debug] {0} spawned at {1}.", NAME, pos));
        }
        catch (Exception e)
        {
            Log.LogError("[Debug] Spawn failed: " + e);
        }
    }
}

// Language shipped with the mod: its name (the orb, in the enemy director, when grabbed) in the
// 21 languages the game offers, following the game's own language selection by default.
internal static class Lang
{
    /// <summary>
    /// The config choices and the set Normalize accepts; two-letter entries are matched against the
    /// first two letters of a lowercased locale code.
    /// </summary>
    internal static readonly string[] Codes = new[]
    {
        "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk",
        "pl", "tr", "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th",
    };

    internal static ConfigEntry<string> Cfg;
    /// <summary>
    /// codeAt starts at -99 so the first read of Code resolves the language instead of returning
    /// the default.
    /// </summary>
    private static string code = "en"; private static float codeAt = -99f;

    /// <summary>
    /// Keyed by the same codes as Codes; Pick falls back to the "en" entry, which must stay
    /// present.
    /// </summary>
    internal static readonly Dictionary<string, string> NameTable = new Dictionary<string, string>
    {
        { "en", "Mannequin" },      { "fr", "Mannequin" },      { "de", "Gliederpuppe" },  { "es", "Maniquí" },
        { "es-419", "Maniquí" },    { "it", "Manichino" },      { "pt", "Manequim" },      { "pt-BR", "Manequim" },
        { "ru", "Манекен" },        { "uk", "Манекен" },        { "pl", "Manekin" },       { "tr", "Manken" },
        { "ja", "マネキン" },       { "ko", "마네킹" },         { "zh-Hans", "木头人" },   { "zh-Hant", "木頭人" },
        { "ar", "المانيكان" },      { "da", "Mannequin" },      { "fi", "Mallinukke" },    { "sv", "Skyltdocka" },
        { "th", "หุ่นไม้" },
    };
    internal const bool HasMessages = false;

    /// <summary>
    /// The allowed values are "Auto" followed by the 21 codes, enforced by AcceptableValueList.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        var options = new List<string> { "Auto" };
        options.AddRange(Codes);
        Cfg = config.Bind("Language", "Language", "Auto",
            new ConfigDescription("Language of this monster's in-game texts (its name when grabbed). Auto = the game's language (English if the game's language is not one of these).", new AcceptableValueList<string>(options.ToArray())));
    }

    private static float nextTick;
    // Re-stamps the monster's name on live instances when the language changes:
    // the name is otherwise written once, at spawn, into EnemyParent.
    internal static void Tick()
    {
        // Runs at most four times a second, in unscaled time so pausing does not stop it.
        if (UnityEngine.Time.unscaledTime < nextTick) return;
        nextTick = UnityEngine.Time.unscaledTime + 0.25f;
        try
        {
            string name = Name;
            foreach (MannequinAI a in MannequinAI.All)
            {
                if (!a) continue;
                // The true argument also finds an EnemyParent that is currently inactive.
                EnemyParent parent = a.GetComponentInParent<EnemyParent>(true);
                // Written only when it differs, so an unchanged language costs just a string
                // comparison per instance.
                if (parent && parent.enemyName != name) parent.enemyName = name;
            }
        }
        catch (System.Exception) { }
    }

    // The code to use (refreshed once a second).
    internal static string Code
    {
        get
        {
            if (UnityEngine.Time.unscaledTime - codeAt < 1f) return code;
            codeAt = UnityEngine.Time.unscaledTime;
            string cfg = Cfg != null ? Cfg.Value : "Auto";
            string c;
            if (string.IsNullOrEmpty(cfg) || cfg.Trim().Equals("Auto", System.StringComparison.OrdinalIgnoreCase))
            {
                c = "en";
                try
                {
                    var loc = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
                    if (loc != null) c = loc.Identifier.Code;
                }
                catch (System.Exception) { }
            }
            else c = cfg;
            code = Normalize(c);
            return code;
        }
    }

    // "pt-BR" -> pt-BR, "zh-Hant" -> zh-Hant, "es-419" -> es-419, "ja" -> ja; outsiders -> en.
    internal static string Normalize(string c)
    {
        c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
        if (c.StartsWith("zh")) return c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo") ? "zh-Hant" : "zh-Hans";
        if (c.StartsWith("es")) return c == "es" || c == "es-es" ? "es" : "es-419";
        if (c.StartsWith("pt")) return c == "pt-br" ? "pt-BR" : "pt";
        string two = c.Length >= 2 ? c.Substring(0, 2) : c;
        return System.Array.IndexOf(Codes, two) >= 0 ? two : "en";
    }

    /// <summary>
    /// Uses the table's "en" entry when the current code has no entry or an empty one; a table
    /// without "en" would throw here.
    /// </summary>
    internal static string Pick(Dictionary<string, string> t)
    {
        return t.TryGetValue(Code, out string v) && !string.IsNullOrEmpty(v) ? v : t["en"];
    }
    /// <summary>
    /// Calls Code on each read, so it follows a language change within about a second.
    /// </summary>
    internal static string Name { get { return Pick(NameTable); } }
}
