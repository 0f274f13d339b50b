// Stand-in for the game's enemy classes (global namespace): the director and its draw, the enemy
// parent, the enemy and its health, spawn state, rigidbody and nav agent, written for this project
// from what the plug-in calls. The nav agent walks straight to its destination over the NavMesh's
// floor; nothing else is simulated.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

/// <summary>
/// Models an enemy as a parent object with a child named Enable: on Awake the parent adds itself to
/// the director's enemiesSpawned and removes itself on destroy, and Spawn switches Enable on and
/// fires the spawn state's OnSpawn event. The director's draw weights each setup by its rarity
/// chance, with 1 where there is no preset and 0 for a null or Never setup, and it skips a list
/// whose weights sum to zero. Each frame the body copies the nav agent's position and rotation, and
/// the agent lifts any point found within 2 m of the floor to BaseOffset above it.
/// </summary>
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class RarityPreset : ScriptableObject { public float chance = 100f; }

public class GrabForce : ScriptableObject { public float amount; }

// A prefab reference as the game's enemy setups hold them.
public class PrefabRef
{
    public GameObject Prefab;
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Always, Never }
    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax = 10;
    public RarityPreset rarityPreset;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    // What the last draw picked.
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() { instance = this; }

    // The level's draw: one enemy from each difficulty list, weighted by its rarity chance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        foreach (var list in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            float total = 0f;
            foreach (var s in list) total += Weight(s);
            if (total <= 0f) continue;
            float roll = Random.Range(0f, total);
            foreach (var s in list)
            {
                roll -= Weight(s);
                if (roll < 0f) { enemyList.Add(s); break; }
            }
        }
    }

    private static float Weight(EnemySetup s) => s && s.status != EnemySetup.Status.Never ? (s.rarityPreset ? s.rarityPreset.chance : 1f) : 0f;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public Difficulty difficulty;
    public string enemyName = "Enemy";
    public string enemyNameLocalized;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public bool Spawned;
    public GameObject EnableObject;
    public Enemy Enemy;

    private void Awake()
    {
        EnableObject = transform.Find("Enable").gameObject;
        Enemy = GetComponentInChildren<Enemy>(true);
        if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    private void OnDestroy() { if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Remove(this); }

    public void Spawn()
    {
        Spawned = true;
        EnableObject.SetActive(true);
        var state = Enemy.GetComponent<EnemyStateSpawn>();
        if (state) state.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        EnableObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public bool HasRigidbody, HasHealth;
    public Transform CenterTransform, CustomValuableSpawnTransform;
    public float stunTimer;

    private void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>(true);
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Health = GetComponent<EnemyHealth>();
        HasHealth = Health;
        Rigidbody = transform.parent.GetComponentInChildren<EnemyRigidbody>(true);
        HasRigidbody = Rigidbody;
    }

    private void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }

    public bool IsStunned() => stunTimer > 0f;

    // Moves the enemy, its nav agent and its body to the point.
    public void EnemyTeleported(Vector3 position)
    {
        NavMeshAgent.Warp(position);
        if (Rigidbody) Rigidbody.transform.position = NavMeshAgent.transform.position;
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent;
    public bool dead, objectHurtStun = true, spawnValuable;
    public Transform meshParent;
    public UnityEvent onHurt = new UnityEvent(), onDeath = new UnityEvent();

    private void OnEnable() { healthCurrent = health; dead = false; }

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        healthCurrent = 0;
        dead = true;
        onDeath.Invoke();
    }
}

// The enemy's body: it follows the nav agent every frame (as an interpolated rigidbody shows),
// unless grabbed or held off for a while.
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public bool grabStun;
    public float grabPositionStrength, grabRotationStrength, grabTimeNeeded, grabTimeMax;
    public GrabForce grabForceNeeded;
    public float positionSpeedIdle, positionSpeedChase, distanceWarpIdle, distanceWarpChase, rotationSpeedIdle, rotationSpeedChase;
    private Enemy enemy;
    private float noPositionUntil, noRotationUntil;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        enemy = transform.parent.GetComponentInChildren<Enemy>(true);
    }

    public void DisableFollowPosition(float time, float resetSpeed) => noPositionUntil = Time.time + time;
    public void DisableFollowRotation(float time, float resetSpeed) => noRotationUntil = Time.time + time;

    private void Update()
    {
        if (!enemy || (physGrabObject && physGrabObject.playerGrabbing.Count > 0)) return;
        var agent = enemy.NavMeshAgent.transform;
        if (Time.time >= noPositionUntil) transform.position = agent.position;
        if (Time.time >= noRotationUntil) transform.rotation = agent.rotation;
    }
}

// The enemy's nav agent: stands BaseOffset above the floor and walks straight to its destination,
// stopping short of it by stoppingDistance (a body can't walk into the player it goes for).
public class EnemyNavMeshAgent : MonoBehaviour
{
    public const float BaseOffset = 0.5f;
    public float DefaultSpeed = 2f, stoppingDistance = 0.6f;
    public Vector3 AgentVelocity { get; private set; }
    private Vector3 destination;
    private bool hasPath;
    private float speed, speedUntil, stopUntil;

    private void OnEnable() { Warp(transform.position); }

    public void SetDestination(Vector3 p) { destination = p; hasPath = true; }
    public void ResetPath() { hasPath = false; AgentVelocity = Vector3.zero; }
    public void Stop(float time) { stopUntil = Time.time + time; AgentVelocity = Vector3.zero; }
    public void OverrideAgent(float speed, float acceleration, float time) { this.speed = speed; speedUntil = Time.time + time; }

    public void Warp(Vector3 p, bool keepPath = false)
    {
        if (NavMesh.SamplePosition(p, out var hit, 2f, NavMesh.AllAreas)) p = hit.position + Vector3.up * BaseOffset;
        transform.position = p;
        if (!keepPath) hasPath = false;
    }

    private void Update()
    {
        if (!hasPath || Time.time < stopUntil) { AgentVelocity = Vector3.zero; return; }
        var here = transform.position;
        var to = destination + Vector3.up * BaseOffset - here;
        to.y = 0f;
        float v = Time.time < speedUntil ? speed : DefaultSpeed, step = v * Time.deltaTime, left = to.magnitude - stoppingDistance;
        if (left <= step) { here += to.normalized * Mathf.Max(0f, left); hasPath = false; }
        else here += to.normalized * step;
        if (NavMesh.SamplePosition(here, out var floor, 2f, NavMesh.AllAreas)) here.y = floor.position.y + BaseOffset;
        AgentVelocity = Time.deltaTime > 0f ? (here - transform.position) / Time.deltaTime : Vector3.zero;
        transform.position = here;
    }
}

// The Rugrat's own behaviour and animation; the Mannequin's shell removes both.
public class EnemyValuableThrower : MonoBehaviour { }
public class EnemyValuableThrowerAnim : MonoBehaviour { }
