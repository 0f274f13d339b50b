/*
 * Runs a dummy enemy that walks only while no player is watching it. On the master client, Update
 * drives a four-state machine (Spawn, Hunt, Strike, Bored). A visibility check sampled every 0.05
 * s gates that machine, and movement goes through the enemy's nav agent while FixedUpdate applies
 * upright torque to the physics body. State, target and break count reach other clients through
 * MannequinStateRPC, while sounds, shakes and limb loss go through MannequinEventRPC, which every
 * client runs. Heavy and slam hits raise a break count that hides limbs in LimbOrder and kills the
 * enemy once CfgHitsToBreak is reached. LateUpdate on every client snaps the visuals to the
 * rigidbody and poses the joints from how far the body moved that frame.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Mannequin
{
    public class MannequinAI : MonoBehaviour, IHeavyHit, ISlamHit
    {
        /// <summary>
        /// Spawn holds still for 2 s before Hunt; Strike is a fixed 0.75 s swing; Bored wanders
        /// until CfgBoredTime runs out and then returns to Hunt, which picks a fresh target.
        /// </summary>
        public enum State { Spawn, Hunt, Bored, Strike }

        // Dummy breaks in this order: arms first, then the head.
        static readonly string[] LimbOrder = { "upperarm_l", "upperarm_r", "head" };
        /// <summary>
        /// Every instance registers here in Awake and leaves in OnDestroy; ApproachPoint and
        /// YieldToOther scan it to coordinate dummies chasing the same player.
        /// </summary>
        internal static readonly List<MannequinAI> All = new List<MannequinAI>();

        /// <summary>
        /// Event codes carried by MannequinEventRPC; each one selects a sound, shake or limb update
        /// on the receiving client.
        /// </summary>
        const int EV_BLOW = 1, EV_WHIFF = 2, EV_LIMB = 3;

        Enemy enemy;
        PhotonView photonView;
        EnemyHealth health;
        EnemyRigidbody erb;
        Transform visuals, model, particles;
        /// <summary>
        /// Filled in Awake with model transforms whose names appear in ModelLayout.Parts; Watched
        /// reads "head", "torso" and "shin_l" by key, and Animate writes rotations to whichever
        /// joints are present.
        /// </summary>
        readonly Dictionary<string, Transform> joints = new Dictionary<string, Transform>();
        /// <summary>
        /// Line-of-sight layer mask built in Awake and used by both Sees and Perceives.
        /// </summary>
        int losMask;
        /// <summary>
        /// ready gates all three update loops. stateImpulse marks that the current state's one-time
        /// entry step has not run yet; ApplyState re-arms it.
        /// </summary>
        bool ready, stateImpulse = true;
        /// <summary>
        /// releasedAt starts at -99 so the 2-second post-release checks pass from the first frame;
        /// tiltSince is -1 whenever the body is not tipped.
        /// </summary>
        float releasedAt = -99f, tiltSince = -1f;

        public State state = State.Spawn;
        /// <summary>
        /// stateTimer is a per-state countdown (Spawn uses it), while stateTime counts up from
        /// state entry and times the strike both in MasterLogic and in Animate.
        /// </summary>
        float stateTimer, stateTime;
        PlayerAvatar target;
        int broken;
        /// <summary>
        /// watched is sampled by Watched every 0.05 s; unseenTime grows while it is false and is
        /// compared with CfgGrace.
        /// </summary>
        bool watched = true;                 // master: someone can see it
        float watchTimer, unseenTime;
        float lostSince = -1f;               // master: when the prey stopped being perceivable
        /// <summary>
        /// focusUntil caps how long Hunt pursues one target; strikeReady is the earliest time of
        /// the next strike; lastHeavy drives the 0.6 s debounce shared by HeavyHit and SlamHit;
        /// pathTimer throttles destination updates to every 0.3 s.
        /// </summary>
        float focusUntil, boredUntil, pathTimer, strikeReady, lastHeavy;
        float wanderTimer;
        /// <summary>
        /// Seconds spent near the target while unable to hit it; once it exceeds
        /// Reach.UnreachableTime the hunt ends.
        /// </summary>
        float unreachT;
        Vector3 wanderPoint;
        /// <summary>
        /// wasGrabbed detects the release edge; struck records that the current Strike has already
        /// called Blow; boredNext sends Strike to Bored after a landed hit; couldMove holds the
        /// previous frame's alive flag.
        /// </summary>
        bool wasGrabbed, struck, boredNext, couldMove;
        Vector3 lastKnown;
        /// <summary>
        /// The player that lostSince and lastKnown refer to; Track resets both when the target
        /// changes.
        /// </summary>
        PlayerAvatar tracked;

        float age;
        /// <summary>
        /// Euler angles per joint name, rebuilt from scratch on every walking frame before being
        /// written to the joints.
        /// </summary>
        readonly Dictionary<string, Vector3> pose = new Dictionary<string, Vector3>();
        float walkPhase, bodySpeed, movingTime, creakTimer, lastStepSin;
        float headTilt, headTiltWant, reach, reachWant;
        Vector3 lastVisPos;
        bool wasMoving;
        /// <summary>
        /// Static so a debug spawn can set it before the spawn callback runs; OnSpawn keeps the
        /// current position while Time.time is below it, then clears it.
        /// </summary>
        internal static float SkipTeleportUntil;

        /// <summary>
        /// Drops destroyed entries from All, then returns the first remaining instance, or null if
        /// none remain.
        /// </summary>
        internal static MannequinAI Existing()
        {
            All.RemoveAll(a => a == null);
            return All.Count > 0 ? All[0] : null;
        }

        /// <summary>
        /// Expects this object's parent to hold "Rigidbody" and "Visuals" children and the
        /// grandparent to hold "Particles". It also hooks the HeavyImpact component on the body,
        /// the spawn event and the hurt/death events to this instance.
        /// </summary>
        void Awake()
        {
            enemy = GetComponent<Enemy>();
            OrbRescue.Attach(enemy);
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            visuals = root.Find("Visuals");
            model = visuals ? visuals.Find("MannequinModel") : null;
            particles = root.parent.Find("Particles");
            if (model)
                foreach (Transform tr in model.GetComponentsInChildren<Transform>(true))
                    if (Array.IndexOf(ModelLayout.Parts, tr.name) >= 0)
                        joints[tr.name] = tr;
            HeavyImpact hi = erb.GetComponent<HeavyImpact>();
            if (hi) hi.ai = this;
            EnemyStateSpawn sp = GetComponent<EnemyStateSpawn>();
            if (sp) sp.OnSpawn.AddListener(OnSpawn);
            if (health) { health.onHurt.AddListener(OnHurt); health.onDeath.AddListener(OnDeath); }

            int obstruct = SemiFunc.LayerMaskGetVisionObstruct();
            int carried = (1 << erb.gameObject.layer);
            foreach (Collider c in erb.GetComponentsInChildren<Collider>(true))
                carried |= 1 << c.gameObject.layer;
            // Starts from the vision-obstruct layers, removes every layer used by the dummy's own
            // colliders except Default, then removes Player, PhysGrabObject and Enemy. Sight rays
            // therefore pass through the dummy itself, players, grabbable props and enemies.
            losMask = obstruct & ~(carried & ~LayerMask.GetMask("Default"))
                               & ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");
            // With fewer than 15 joints found, every update loop returns early, yet the instance
            // still joins All.
            ready = model && erb && joints.Count >= 15;
            if (!ready) Plugin.Log.LogError("MannequinAI: hierarchy incomplete, behaviour disabled.");
            All.Add(this);
        }

        void OnDestroy() { All.Remove(this); }

        void OnEnable() { if (erb) lastVisPos = erb.transform.position; }

        // ------------------------------------------------------------------
        // Master logic
        // ------------------------------------------------------------------

        void Update()
        {
            // Runs on every client, so the release time used by SlamArmed and the 2-second settle
            // checks is tracked everywhere.
            if (!ready) return;
            age += Time.deltaTime;
            bool grabbed = Grabbed();
            if (wasGrabbed && !grabbed)
            {
                releasedAt = Time.time;
                // On release, the master stops the enemy rigidbody from following position and
                // rotation, giving a thrown body time to land before the AI steers it again.
                if (U.Master)
                {
                    erb.DisableFollowPosition(2f, 2f);
                    erb.DisableFollowRotation(2f, 2f);
                }
            }
            wasGrabbed = grabbed;
            if (U.Master) MasterLogic(Time.deltaTime);
        }

        void LateUpdate()
        {
            if (!ready) return;
            // Visuals are copied from the rigidbody each frame; Animate then poses joints under
            // them.
            visuals.position = erb.transform.position;
            visuals.rotation = erb.transform.rotation;
            Animate(Time.deltaTime);
        }

        /// <summary>
        /// Self-righting runs on the master and only while the body is free: not kinematic, not
        /// grabbed, not stunned and more than 2 s past a release. The tipped timer resets whenever
        /// any of these blocks it.
        /// </summary>
        void FixedUpdate()
        {
            if (!ready || !U.Master) return;
            Rigidbody rb = erb.rb;
            if (!rb || rb.isKinematic || Grabbed() || enemy.IsStunned() || Time.time - releasedAt < 2f)
            { tiltSince = -1f; return; }
            // A dot product below 0.8 means the body leans more than about 37 degrees from
            // vertical.
            bool tipped = Vector3.Dot(rb.transform.up, Vector3.up) < 0.8f;
            if (!tipped) tiltSince = -1f;
            else if (tiltSince < 0f) tiltSince = Time.time;
            // After 2.5 s continuously tipped, the body is snapped to yaw-only rotation and lifted
            // 0.3 m so it does not stand up inside the floor.
            if (tipped && Time.time - tiltSince > 2.5f)
            {
                rb.angularVelocity = Vector3.zero;
                rb.MoveRotation(Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f));
                rb.MovePosition(rb.position + Vector3.up * 0.3f);
                tiltSince = -1f;
                return;
            }
            // The cross product points along the axis that turns up toward world up, and its
            // length is the sine of the tilt. At a 30-degree lean it gives 0.5 * 60 = 30 rad/s² of
            // correction, minus 10 times the x/z spin as damping.
            Vector3 err = Vector3.Cross(rb.transform.up, Vector3.up);
            Vector3 w = rb.angularVelocity;
            rb.AddTorque(err * 60f - new Vector3(w.x, 0f, w.z) * 10f, ForceMode.Acceleration);
        }

        void MasterLogic(float dt)
        {
            stateTime += dt;
            // Between samples the previous watched result stands, so unseenTime can lag by up to
            // 0.05 s.
            if ((watchTimer -= dt) <= 0f) { watchTimer = 0.05f; watched = Watched(); }
            if (watched) unseenTime = 0f; else unseenTime += dt;

            // Moves only once nobody has seen it for the grace period and it is upright and free.
            bool alive = !watched && unseenTime >= Plugin.CfgGrace.Value && !Grabbed() && !enemy.IsStunned()
                      && Time.time - releasedAt >= 2f && Vector3.Dot(erb.transform.up, Vector3.up) > 0.8f;
            // On the frame movement stops, the path and momentum are cleared once. While already
            // frozen, the agent is only re-warped if it drifts more than 5 cm from the body, which
            // keeps it from walking off alone.
            if (!alive)
            {
                // Freeze completely: cancel the agent's pending path and stop any momentum.
                if (couldMove) { StopAgentHere(); KillMomentum(); }
                else if (Vector3.Distance(enemy.NavMeshAgent.transform.position, erb.transform.position) > 0.05f)
                    StopAgentHere();
            }
            couldMove = alive;

            switch (state)
            {
                case State.Spawn:
                    // ApplyState zeroed stateTimer, so the entry step sets the 2 s hold; OnSpawn
                    // re-arms it the same way.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 2f; }
                    Halt();
                    if ((stateTimer -= dt) <= 0f) SetState(State.Hunt);
                    break;

                case State.Hunt:
                {
                    if (stateImpulse) { stateImpulse = false; }
                    // A target is chosen only when none is valid. Its focus window starts at that
                    // moment and is broadcast so clients know whom it hunts.
                    if (!U.Valid(target))
                    {
                        PlayerAvatar p = PickTarget();
                        if (p) { target = p; focusUntil = Time.time + Plugin.CfgFocusTime.Value; SyncState(); }
                    }
                    // The focus window ends the hunt even if the dummy is still closing in.
                    if (target && Time.time > focusUntil)
                    {
                        SetState(State.Bored);
                        break;
                    }
                    if (target && !Track(target))
                    {
                        Plugin.Log.LogInfo("[Mannequin] Lost " + target.playerName + " (hidden): loses interest.");
                        SetState(State.Bored);
                        break;
                    }
                    // Target selection, focus and tracking run before this check, so their timers
                    // keep advancing while the dummy is frozen.
                    if (!alive) { Halt(); break; }
                    if (!target)
                    {
                        // Nothing left to hunt: keep drifting and check back for someone to find.
                        Wander(dt, Plugin.CfgWanderSpeed.Value);
                        break;
                    }

                    // Hold back while another dummy close by is nearer to the same person.
                    if (YieldToOther()) { Halt(); break; }
                    // With the prey gone, head for the place it was last seen.
                    Vector3 prey = Lost ? lastKnown : target.transform.position;
                    // A lost target is approached directly at its last known position; a visible
                    // one goes through ApproachPoint so several dummies spread out.
                    GoTo(Lost ? prey : ApproachPoint(prey), dt, Plugin.CfgSpeed.Value);
                    Face(prey - erb.transform.position, dt, 18f);
                    // A strike needs the cooldown from Blow to have passed and the target inside
                    // the vertical window, horizontal range and strike volume.
                    if (Time.time >= strikeReady && InReach(target, Plugin.CfgAttackRange.Value))
                    { SetState(State.Strike); break; }
                    // Being within Reach.UnreachableNear while CanHit fails (for example, a player
                    // on a ledge above) accumulates unreachT; any frame that is farther away or
                    // hittable resets it.
                    if (U.Flat(target.transform.position - erb.transform.position).magnitude < Reach.UnreachableNear
                        && !CanHit(target, Plugin.CfgAttackRange.Value)) unreachT += dt;
                    else unreachT = 0f;
                    if (unreachT > Reach.UnreachableTime) { unreachT = 0f; Plugin.Log.LogInfo("[Mannequin] Can't reach " + target.playerName + ": loses interest."); SetState(State.Bored); break; }
                    break;
                }

                case State.Strike:
                {
                    // The blow lands at 0.28 s and the state ends at 0.75 s. Being watched before
                    // the blow cancels back to Hunt, but once struck the swing finishes even under
                    // watch.
                    if (stateImpulse) { stateImpulse = false; struck = false; }
                    Halt();
                    // Freeze first if watched.
                    if (!struck && watched) { SetState(State.Hunt); break; }
                    if (U.Valid(target))
                        Face(target.transform.position - erb.transform.position, dt, 25f);
                    if (!struck && stateTime >= 0.28f) { struck = true; Blow(); }
                    // boredNext is set by Blow on a landed hit when CfgBoredAfterHit is on, and
                    // cleared on entering Bored.
                    if (stateTime >= 0.75f) SetState(boredNext ? State.Bored : State.Hunt);
                    break;
                }

                case State.Bored:
                {
                    // Entering Bored drops the target, so Hunt afterwards picks a new one through
                    // PickTarget and starts a new focus window.
                    if (stateImpulse)
                    {
                        stateImpulse = false; boredNext = false;
                        target = null;
                        boredUntil = Time.time + Plugin.CfgBoredTime.Value;
                        wanderTimer = 0f;          // head somewhere new rather than back whence it came
                        SyncState();
                    }
                    if (alive) Wander(dt, Plugin.CfgWanderSpeed.Value); else Halt();
                    if (Time.time > boredUntil) SetState(State.Hunt);
                    break;
                }
            }
        }

        // ------------------------------------------------------------------
        // Perception
        // ------------------------------------------------------------------

        bool Watched()
        {
            // Returns true as soon as any valid player's camera sees the head, torso or left-shin
            // point, so a dummy partly behind cover still counts as watched.
            float range = Plugin.CfgViewRange.Value;
            float cosA = Mathf.Cos(Plugin.CfgViewAngle.Value * Mathf.Deg2Rad);
            Vector3 head = joints["head"].position + Vector3.up * 0.1f;
            Vector3 torso = joints["torso"].position + Vector3.up * 0.25f;
            Vector3 feet = joints["shin_l"].position;
            // With the head off, the torso stands in for it.
            if (broken >= 3) head = torso;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p)) continue;
                CameraOf(p, out Vector3 cam, out Vector3 fwd);
                if (Sees(cam, fwd, head, range, cosA) || Sees(cam, fwd, torso, range, cosA)
                    || Sees(cam, fwd, feet, range, cosA)) return true;
            }
            return false;
        }

        /// <summary>
        /// A point counts as seen when it lies within range, inside the view cone and not blocked.
        /// A point under 1 cm from the camera counts as seen outright. For example, CfgViewAngle 60
        /// gives cosA 0.5, so a point 70 degrees off-axis (dot about 0.34) is not seen.
        /// </summary>
        bool Sees(Vector3 cam, Vector3 fwd, Vector3 pt, float range, float cosA)
        {
            Vector3 to = pt - cam;
            float d = to.magnitude;
            if (d > range || d < 0.01f) return d < 0.01f;
            if (Vector3.Dot(fwd, to / d) < cosA) return false;
            return !U.Blocked(cam, pt, losMask);
        }

        /// <summary>
        /// The local player uses the main camera or, failing that, its own camera. Remote players
        /// use the synced camera pose unless it is still zero. Otherwise the avatar position 1.5 m
        /// up and its forward direction are used.
        /// </summary>
        static void CameraOf(PlayerAvatar p, out Vector3 pos, out Vector3 fwd)
        {
            if (p.isLocal)
            {
                Camera cam = Camera.main;
                if (cam) { pos = cam.transform.position; fwd = cam.transform.forward; return; }
                if (p.localCamera) { pos = p.localCamera.transform.position; fwd = p.localCamera.transform.forward; return; }
            }
            else if (p.clientCameraPosition != Vector3.zero)
            {
                pos = p.clientCameraPosition;
                fwd = p.clientCameraRotation * Vector3.forward;
                return;
            }
            pos = p.transform.position + Vector3.up * 1.5f;
            fwd = p.transform.forward;
        }

        /// <summary>
        /// The dummy's own senses, separate from being watched. It looks from 1.5 m above the body
        /// toward a point set by posture, and anyone within 2 m is sensed unless crawling. Beyond
        /// that, sight range is CfgSight scaled by posture: with CfgSight 20, a crouching player is
        /// noticed up to 10 m and a crawling one up to 5 m if unblocked.
        /// </summary>
        bool Perceives(PlayerAvatar p)
        {
            if (!U.Valid(p)) return false;
            Vector3 me = erb.transform.position + Vector3.up * 1.5f;
            Vector3 theirs = p.tumble && p.tumble.isTumbling
                ? p.tumble.transform.position
                : p.transform.position + Vector3.up * (p.isCrawling ? 0.3f : (p.isCrouching ? 0.6f : 1.1f));
            float d = Vector3.Distance(me, theirs);
            if (d < 2f && !p.isCrawling) return true;          // felt, not seen, at arm's length
            float range = Plugin.CfgSight.Value * (p.isCrawling ? 0.25f : (p.isCrouching ? 0.5f : 1f));
            return d <= range && !U.Blocked(me, theirs, losMask);
        }

        /// <summary>
        /// lostSince is -1 while the prey is perceived; any other value is the time perception
        /// failed.
        /// </summary>
        bool Lost => lostSince >= 0f;

        // True while the prey can still be perceived or was only just lost. Once the lose-sight
        // timeout passes, the last known position is used; after that the dummy gives up and goes on.
        bool Track(PlayerAvatar p)
        {
            // A new target resets the lost timer and seeds lastKnown with its current position.
            if (p != tracked) { tracked = p; lostSince = -1f; if (p) lastKnown = p.transform.position; }
            if (Perceives(p)) { lastKnown = p.transform.position; lostSince = -1f; return true; }
            if (lostSince < 0f) lostSince = Time.time;
            float since = Time.time - lostSince;
            if (since < Plugin.CfgLoseSight.Value) return true;
            // After the lose-sight grace, tracking continues only while the dummy is still over
            // 1.5 m from lastKnown and the extra search time remains. With LoseSight 3 and Search
            // 5, a player hidden at t=0 stays tracked until 3 s, then until 8 s unless the dummy
            // reaches the spot first.
            return U.Flat(lastKnown - erb.transform.position).magnitude >= 1.5f
                && since < Plugin.CfgLoseSight.Value + Plugin.CfgSearch.Value;
        }

        /// <summary>
        /// Picks the nearest perceived valid player, ignoring anyone 60 m or more away.
        /// </summary>
        PlayerAvatar PickTarget()
        {
            PlayerAvatar best = null;
            float bestD = 60f;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p)) continue;
                float d = Vector3.Distance(p.transform.position, erb.transform.position);
                if (d < bestD && Perceives(p)) { bestD = d; best = p; }
            }
            if (best) Plugin.Log.LogInfo("[Mannequin] Hunting " + best.playerName);
            return best;
        }

        bool InReach(PlayerAvatar p, float range)
        {
            Vector3 d = p.transform.position - erb.transform.position;
            // d.y + 0.5 must stay within ±1.6, so the target must be between 2.1 m below and 1.1 m
            // above the body origin. At d.y = 1.2 the value is 1.7 and the check fails.
            if (Mathf.Abs(d.y + 0.5f) >= 1.6f) return false;
            return U.Flat(d).magnitude < range && CanHit(p, range);
        }

        // The whole strike volume, not just a ray down the middle.
        bool CanHit(PlayerAvatar p, float range)
        {
            // Tests from 0.7 m above the body with the range extended by 0.7 m, delegating the
            // volume test to Reach.CanStrike.
            return Reach.CanStrike(erb.transform.position + Vector3.up * 0.7f, p, range + 0.7f, null);
        }

        void Blow()
        {
            PlayerAvatar p = target;
            // Re-check at the moment of the blow: the player may have stepped back.
            if (!U.Valid(p) || !InReach(p, Plugin.CfgAttackRange.Value + 0.5f))
            {
                Event(EV_WHIFF);
                strikeReady = Time.time + 1f;       // short wind-up before the next throw
                return;
            }
            // Knockback is horizontal away from the dummy at 6 plus 2.5 upward, applied after the
            // damage.
            Vector3 dir = U.Flat(p.transform.position - erb.transform.position).normalized;
            U.Hurt(p, Plugin.CfgDamage.Value, enemy);
            p.ForceImpulse(dir * 6f + Vector3.up * 2.5f);
            // A knockdown length of 0 or less skips the forced tumble.
            if (Plugin.CfgKnockdown.Value > 0f && p.tumble)
            {
                p.tumble.TumbleRequest(true, false);
                p.tumble.TumbleOverrideTime(Plugin.CfgKnockdown.Value);
            }
            Plugin.Log.LogInfo(string.Format("[Mannequin] Hit {0} ({1}).", p.playerName, Plugin.CfgDamage.Value));
            Event(EV_BLOW);
            // A landed blow waits 3 s before the next strike, against 1 s after a miss.
            strikeReady = Time.time + 3f;
            if (Plugin.CfgBoredAfterHit.Value) boredNext = true;
        }

        // ------------------------------------------------------------------
        // Movement
        // ------------------------------------------------------------------

        void Wander(float dt, float speed)
        {
            // A new point is chosen every 20 s or on arrival within 1.5 m. Up to 10 random level
            // path points are tried, skipping truck points and any within 8 m. If all 10 fail, the
            // point is the current position, so the dummy stands until the next roll.
            if ((wanderTimer -= dt) <= 0f || U.Flat(wanderPoint - erb.transform.position).magnitude < 1.5f)
            {
                wanderTimer = 20f;
                wanderPoint = erb.transform.position;
                List<LevelPoint> pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
                if (pts != null && pts.Count > 0)
                    for (int i = 0; i < 10; i++)
                    {
                        LevelPoint lp = pts[UnityEngine.Random.Range(0, pts.Count)];
                        if (lp && !lp.Truck && Vector3.Distance(lp.transform.position, erb.transform.position) > 8f)
                        { wanderPoint = lp.transform.position; break; }
                    }
            }
            GoTo(wanderPoint, dt, speed);
            Vector3 v = enemy.NavMeshAgent.AgentVelocity;
            // The dummy turns toward its agent velocity only above 0.2 m/s (squared 0.04), so it
            // does not spin while nearly still.
            if (v.sqrMagnitude > 0.04f) Face(v, dt, 12f);
        }

        /// <summary>
        /// The destination is re-sent at most every 0.3 s, snapped to the navmesh within 2 m when
        /// possible, while the agent override is refreshed every frame.
        /// </summary>
        void GoTo(Vector3 p, float dt, float speed)
        {
            if ((pathTimer -= dt) <= 0f)
            {
                pathTimer = 0.3f;
                if (NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    p = hit.position;
                enemy.NavMeshAgent.SetDestination(p);
            }
            enemy.NavMeshAgent.OverrideAgent(speed, 40f, 0.3f);
        }

        void Halt() { enemy.NavMeshAgent.Stop(0.15f); }

        // Clears the nav agent's path and puts the agent back on the body.
        void StopAgentHere()
        {
            enemy.NavMeshAgent.Warp(erb.transform.position, false);   // keep agent == body
            enemy.NavMeshAgent.ResetPath();
        }

        // Cancels momentum but keeps gravity.
        void KillMomentum()
        {
            // Horizontal velocity and spin are cleared but only downward vertical speed survives:
            // v.y = -2 stays -2, and v.y = 3 becomes 0.
            Rigidbody rb = erb.rb;
            if (!rb || rb.isKinematic) return;
            Vector3 v = rb.linearVelocity;
            rb.linearVelocity = new Vector3(0f, Mathf.Min(0f, v.y), 0f);
            rb.angularVelocity = Vector3.zero;
        }

        // Several dummies on one person go round the side rather than compete for the same point. The
        // flanking offset is perpendicular to the line between them and the target, so angling around
        // does not change how far away they stop; in a corner the point falls back onto the target.
        Vector3 ApproachPoint(Vector3 prey)
        {
            // self is this dummy's index among those on the same target, in All order. Offsets are
            // centred on the line to the target in 1.2 m steps: two dummies get -0.6 and 0.6,
            // three get -1.2, 0 and 1.2. Returns the target itself when alone, within 2.5 m, or
            // when the offset point has no navmesh within 1 m.
            int self = 0, engaged = 0;
            foreach (MannequinAI o in All)
                if (o && o.isActiveAndEnabled && o.target == target)
                { if (o == this) self = engaged; engaged++; }

            Vector3 me = erb.transform.position;
            Vector3 to = U.Flat(prey - me);
            if (engaged < 2 || to.magnitude < 2.5f) return prey;

            Vector3 side = Vector3.Cross(Vector3.up, to.normalized);
            float offset = (self - (engaged - 1) * 0.5f) * 1.2f;
            return NavMesh.SamplePosition(prey + side * offset, out NavMeshHit hit, 1f, NavMesh.AllAreas)
                ? hit.position : prey;
        }

        // Two dummies standing together do not fight over the same target.
        bool YieldToOther()
        {
            // Yields only to a dummy within 1 m that is at least 0.2 m nearer the target, so two
            // near-equal dummies both keep going. For example, mine 5 against theirs 4.7 yields,
            // while theirs 4.9 does not.
            Vector3 me = erb.transform.position;
            float mine = U.Flat(target.transform.position - me).magnitude;
            foreach (MannequinAI o in All)
            {
                if (!o || o == this || !o.isActiveAndEnabled || !o.erb) continue;
                Vector3 theirs = o.erb.transform.position;
                if (U.Flat(theirs - me).magnitude > 1f) continue;
                if (U.Flat(target.transform.position - theirs).magnitude < mine - 0.2f) return true;
            }
            return false;
        }

        /// <summary>
        /// Grabbed while any player holds the body's grab object.
        /// </summary>
        bool Grabbed() { return erb.physGrabObject && erb.physGrabObject.playerGrabbing.Count > 0; }

        /// <summary>
        /// Turns this transform at a frame-rate-independent rate. With speed 18 at 60 fps it covers
        /// about 26% of the remaining angle per frame (1 - e^-0.3).
        /// </summary>
        void Face(Vector3 dir, float dt, float speed)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up),
                1f - Mathf.Exp(-speed * dt));
        }

        // ------------------------------------------------------------------
        // Damage
        // ------------------------------------------------------------------

        public void HeavyHit(PhysGrabObject by, float speed, Vector3 point)
        {
            // Hits within 0.6 s of the previous one are ignored; SlamHit shares lastHeavy, so a
            // heavy hit and a slam that close together count once. Each accepted hit syncs the
            // count and raises EV_LIMB so every client hides the next limb.
            if (Time.time - lastHeavy < 0.6f || state == State.Spawn || health.dead) return;
            lastHeavy = Time.time;
            int need = Plugin.CfgHitsToBreak.Value;
            broken++;
            Plugin.Log.LogInfo(string.Format("[Mannequin] Heavy hit by {0} ({1:0.0} kg at {2:0.0} m/s): {3}/{4}.",
                by.name, by.rb.mass, speed, broken, need));
            SyncState();
            Event(EV_LIMB);
            if (broken >= need)
                // Force overkill so it dies outright.
                health.Hurt(health.healthCurrent + 50, (erb.transform.position - point).normalized);
        }

        // A slam counts while it is held and for a moment after it is let go.
        public bool SlamArmed { get { return Grabbed() || Time.time - releasedAt < 1f; } }

        /// <summary>
        /// Same counting and kill rule as HeavyHit, for slams.
        /// </summary>
        public void SlamHit(float speed, Vector3 point)
        {
            if (Time.time - lastHeavy < 0.6f || state == State.Spawn || health.dead) return;
            lastHeavy = Time.time;
            int need = Plugin.CfgHitsToBreak.Value;
            broken++;
            Plugin.Log.LogInfo(string.Format("[Mannequin] Slammed at {0:0.0} m/s: {1}/{2}.", speed, broken, need));
            SyncState();
            Event(EV_LIMB);
            if (broken >= need)
                health.Hurt(health.healthCurrent + 50, (erb.transform.position - point).normalized);
        }

        // ------------------------------------------------------------------
        // Networking
        // ------------------------------------------------------------------

        void SetState(State s)
        {
            // Re-entering the current state is ignored, so timers only reset on a real change
            // (OnSpawn handles the Spawn-to-Spawn case itself).
            if (s == state) return;
            ApplyState(s);
            SyncState();
        }

        void SyncState()
        {
            // Single-player does nothing here; other clients receive the state, target id and
            // break count.
            if (U.MP) photonView.RPC("MannequinStateRPC", RpcTarget.Others, (int)state, U.Id(target), broken);
        }

        [PunRPC]
        void MannequinStateRPC(int s, int targetId, int brokenCount, PhotonMessageInfo info = default)
        {
            // Ignored unless the master sent it. Applying the state only when it changed keeps
            // repeated syncs, such as a new target during Hunt, from restarting stateTime.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            target = U.Find(targetId);
            SetBroken(brokenCount);
            if (s != (int)state) ApplyState((State)s);
        }

        void ApplyState(State s)
        {
            // Re-arms the entry step and zeroes both timers. The swing sound plays on every client
            // that applies Strike.
            State from = state;
            state = s;
            stateImpulse = true;
            stateTimer = 0f;
            stateTime = 0f;
            if (U.Master) Plugin.Log.LogInfo(string.Format("[Mannequin] {0} -> {1}", from, s));
            if (s == State.Strike) Snd.Play(Sounds.Swing, erb.transform.position, 0.9f, 1f);
        }

        void Event(int ev)
        {
            // In multiplayer the master receives its own event too, so all effects run through the
            // same path.
            if (U.MP) photonView.RPC("MannequinEventRPC", RpcTarget.All, ev, broken);
            else MannequinEventRPC(ev, broken, default);
        }

        [PunRPC]
        void MannequinEventRPC(int ev, int brokenCount, PhotonMessageInfo info = default)
        {
            // EV_LIMB carries the break count, so a client that missed a state sync still hides
            // the right limbs.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Vector3 pos = erb.transform.position;
            switch (ev)
            {
                case EV_BLOW:
                    Snd.Play(Sounds.Blow, pos, 1f, 1f);
                    U.Shake(pos, 6f, 0.4f, 2f, 8f);
                    break;
                case EV_WHIFF:
                    Snd.Play(Sounds.Creak, pos, 0.8f, 1.2f);
                    break;
                case EV_LIMB:
                    Snd.Play(Sounds.Crack, pos, 1f, 1f);
                    SetBroken(brokenCount);
                    break;
            }
        }

        /// <summary>
        /// Limb i is hidden when i &lt; n and i &lt; CfgHitsToBreak. With n = 2 and three hits
        /// needed, both upper arms go and the head stays. Only a still-active limb drops a physical
        /// copy, and a lower n, such as 0 on spawn, shows limbs again.
        /// </summary>
        void SetBroken(int n)
        {
            for (int i = 0; i < LimbOrder.Length; i++)
            {
                if (!joints.TryGetValue(LimbOrder[i], out Transform tr)) continue;
                bool off = i < n && i < Plugin.CfgHitsToBreak.Value;
                if (off && tr.gameObject.activeSelf) DropLimb(tr);
                tr.gameObject.SetActive(!off);
            }
            broken = n;
        }

        /// <summary>
        /// Builds a loose copy that only looks like the limb: mesh copies of its active children, a
        /// Y-axis capsule sized for a head or an arm, and a 2 kg body. The copy inherits the body's
        /// velocity, gets an outward and upward kick plus random spin, and is removed after 25 s.
        /// The caller decides whether the original is hidden.
        /// </summary>
        void DropLimb(Transform limb)
        {
            GameObject piece = new GameObject("Mannequin Limb");
            piece.transform.SetPositionAndRotation(limb.position, limb.rotation);
            foreach (MeshFilter mf in limb.GetComponentsInChildren<MeshFilter>(false))
            {
                GameObject p = new GameObject(mf.name);
                p.transform.SetParent(piece.transform, true);
                p.transform.SetPositionAndRotation(mf.transform.position, mf.transform.rotation);
                p.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                p.AddComponent<MeshRenderer>().sharedMaterials = mf.GetComponent<MeshRenderer>().sharedMaterials;
            }
            CapsuleCollider col = piece.AddComponent<CapsuleCollider>();
            col.direction = 1;
            col.radius = 0.06f;
            col.height = limb.name == "head" ? 0.3f : 0.6f;
            col.center = new Vector3(0f, limb.name == "head" ? 0.12f : -0.28f, 0f);
            Rigidbody rb = piece.AddComponent<Rigidbody>();
            rb.mass = 2f;
            rb.linearVelocity = erb.rb ? erb.rb.linearVelocity : Vector3.zero;
            rb.AddForce((limb.position - erb.transform.position).normalized * 2f + Vector3.up * 1.5f, ForceMode.VelocityChange);
            rb.AddTorque(UnityEngine.Random.insideUnitSphere * 6f, ForceMode.VelocityChange);
            U.DestroyLater(piece, 25f);
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        void OnSpawn()
        {
            // Every client restores all limbs; only the master places the dummy and resets its
            // state.
            if (erb) lastVisPos = erb.transform.position;
            SetBroken(0);
            if (!U.Master) return;
            // Debug spawns pass exact coordinates; keep them instead of re-rolling the position.
            bool exact = Time.time < SkipTeleportUntil; if (exact) SkipTeleportUntil = 0f;
            // Without a debug position, a quiet point is tried first; if that fails, the normal
            // enemy spawn is used, and its failure leaves the state untouched.
            if (!exact && Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 pt))
            { enemy.EnemyTeleported(pt); exact = true; }
            if (!exact && !SemiFunc.EnemySpawn(enemy)) return;
            target = null;
            broken = 0;
            boredNext = false;
            Snd.Play(Sounds.Spawn, erb.transform.position, 1f, 1f);
            Plugin.Log.LogInfo("[Mannequin] Spawned at " + erb.transform.position);
            if (state == State.Spawn)
            {
                // Already in the spawn state: SetState would do nothing, so only reset the timers.
                stateImpulse = true;
                stateTimer = 0f;
                stateTime = 0f;
                SyncState();
            }
            else SetState(State.Spawn);
        }

        // Drops it at an exact spot and restarts its spawn state.
        internal void DebugBring(Vector3 pos)
        {
            // If the enemy is not spawned yet, the skip window makes the resulting OnSpawn keep
            // this position rather than rolling a new one.
            EnemyParent ep = enemy.EnemyParent;
            if (ep && !ep.Spawned) { SkipTeleportUntil = Time.time + 5f; ep.Spawn(); }
            enemy.EnemyTeleported(pos);
            target = null;
            // ApplyState is called directly, so the spawn hold restarts even when the state is
            // already Spawn.
            ApplyState(State.Spawn);
            SyncState();
        }

        void OnHurt() { Snd.Play(Sounds.Hurt, erb.transform.position, 0.8f, 1f); }

        /// <summary>
        /// Every client plays the collapse, moves the particle root to the body and scatters the
        /// limbs still attached, thighs included; the master then despawns the enemy.
        /// </summary>
        void OnDeath()
        {
            Vector3 pos = erb.transform.position;
            Snd.Play(Sounds.Collapse, pos, 1f, 1f);
            if (particles)
            {
                particles.position = pos + Vector3.up * 0.6f;
                foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
            }
            // Scatter what is still on it.
            foreach (string n in new[] { "upperarm_l", "upperarm_r", "head", "thigh_l", "thigh_r" })
                if (joints.TryGetValue(n, out Transform tr) && tr.gameObject.activeSelf) DropLimb(tr);
            if (U.Master) enemy.EnemyParent.Despawn();
        }

        // ------------------------------------------------------------------
        // Animation
        // ------------------------------------------------------------------

        void P(string j, float x, float y = 0f, float z = 0f) { pose[j] = new Vector3(x, y, z); }
        /// <summary>
        /// Moves a joint's pose toward a target by weight w, starting from zero when absent; w = 0
        /// leaves it unchanged.
        /// </summary>
        void Blend(string j, float x, float y, float z, float w)
        {
            Vector3 cur = pose.TryGetValue(j, out Vector3 v) ? v : Vector3.zero;
            pose[j] = Vector3.Lerp(cur, new Vector3(x, y, z), w);
        }

        void Animate(float dt)
        {
            if (dt <= 0f) return;
            // MasterLogic does not run on clients, so they advance stateTime here to play the
            // strike pose.
            if (!U.Master) stateTime += dt;

            Vector3 pos = erb.transform.position;
            Vector3 step = U.Flat(pos - lastVisPos);
            lastVisPos = pos;
            float rate = step.magnitude / dt;
            // Over 15 m/s of horizontal motion is treated as a jump in position rather than
            // walking.
            if (rate > 15f) { rate = 0f; step = Vector3.zero; }      // teleport or respawn
            bodySpeed = U.Damp(bodySpeed, rate, 10f, dt);
            // Below 0.35 m/s and not striking, the joints are left untouched, so the dummy freezes
            // mid-stride in its last pose.
            bool walking = rate > 0.35f || state == State.Strike;    // striking steps in

            if (walking)
            {
                movingTime += dt;
                if ((creakTimer -= dt) <= 0f)
                {
                    creakTimer = UnityEngine.Random.Range(0.45f, 1.0f);
                    Snd.Play(Sounds.Creak, pos + Vector3.up * 0.6f, 0.75f, UnityEngine.Random.Range(0.85f, 1.15f));
                }
                // The phase advances with distance covered, one full cycle per 1.5 m; a 0.75 m
                // step adds π.
                walkPhase += (step.magnitude / 1.5f) * Mathf.PI * 2f;        // ~1.5 m per stride
                // Perlin noise gives a head tilt target of roughly ±45 degrees and a reach target
                // of roughly 0 to 1, drifting with distance walked.
                headTiltWant = (Mathf.PerlinNoise(walkPhase * 0.13f, 7.3f) - 0.5f) * 90f;
                reachWant = Mathf.PerlinNoise(walkPhase * 0.11f, 2.1f);
                headTilt = U.Damp(headTilt, headTiltWant, 8f, dt);
                reach = U.Damp(reach, reachWant, 6f, dt);
            }
            else
            {
                // the clockwork winding down
                if (wasMoving && movingTime > 0.25f)
                    Snd.Play(Sounds.Freeze, pos + Vector3.up * 0.8f, 0.6f, UnityEngine.Random.Range(0.9f, 1.1f));
                movingTime = 0f;
                wasMoving = false;
                return;
            }
            wasMoving = walking;

            float ph = Mathf.Sin(walkPhase);
            float sw = Mathf.Cos(walkPhase);
            // Gait amplitude rises with speed, 0.5 at 1.25 m/s and full at 2.5 m/s.
            float amp = Mathf.Clamp01(bodySpeed / 2.5f);

            // The sine changes sign twice per cycle, once per footfall; steps sound only above amp
            // 0.2 (0.5 m/s).
            if (amp > 0.2f && Mathf.Sign(ph) != Mathf.Sign(lastStepSin))
                Snd.Play(Sounds.Step, pos - Vector3.up * 0.45f, 0.5f, UnityEngine.Random.Range(0.9f, 1.1f));
            lastStepSin = ph;

            // Joints absent from the pose keep whatever rotation they last had.
            pose.Clear();
            float legSwing = 34f * amp, kneeBend = 55f * amp;
            P("thigh_l", -legSwing * ph - 4f);
            P("thigh_r", legSwing * ph - 4f);
            // Each knee bends only in its half of the cycle: left while the cosine is positive,
            // right while it is negative.
            P("shin_l", kneeBend * Mathf.Pow(Mathf.Max(0f, sw), 1.2f) + 6f * amp);
            P("shin_r", kneeBend * Mathf.Pow(Mathf.Max(0f, -sw), 1.2f) + 6f * amp);
            // The feet counter-rotate 80% of thigh plus shin, so they read those entries and must
            // follow them.
            P("foot_l", -(pose["thigh_l"].x + pose["shin_l"].x) * 0.8f);
            P("foot_r", -(pose["thigh_r"].x + pose["shin_r"].x) * 0.8f);
            P("pelvis", 0f, 8f * amp * ph, 0f);
            P("torso", 10f + 10f * amp + 8f * reach, -10f * amp * ph, 3f * Mathf.Sin(walkPhase * 0.5f));
            float armUp = -55f - 30f * reach;
            P("upperarm_l", armUp + 12f * ph, 0f, 6f);
            P("forearm_l", -15f - 20f * (1f - reach));
            P("hand_l", 15f);
            P("upperarm_r", armUp - 12f * ph, 0f, -6f);
            P("forearm_r", -20f - 15f * (1f - reach));
            P("hand_r", 20f);
            P("head", 8f, 0f, headTilt);

            float bob = -0.03f * amp * Mathf.Abs(sw);
            // The raise weight climbs over 0-0.2 s and fades over 0.22-0.32 s as the downswing
            // takes over, and the downswing releases over 0.55-0.75 s. The blow at 0.28 s falls
            // inside the downswing; the raise Blend calls must come before the downswing ones.
            if (state == State.Strike)
            {
                float w = stateTime;
                float raise = U.Smooth(0f, 0.2f, w) * (1f - U.Smooth(0.22f, 0.32f, w));   // raise
                float falls = U.Smooth(0.22f, 0.32f, w) * (1f - U.Smooth(0.55f, 0.75f, w)); // strike
                Blend("upperarm_l", -150f, 0f, 10f, raise);
                Blend("upperarm_r", -150f, 0f, -10f, raise);
                Blend("torso", -8f, 0f, 0f, raise);
                Blend("upperarm_l", -60f, 0f, 4f, falls);
                Blend("upperarm_r", -60f, 0f, -4f, falls);
                Blend("forearm_l", -5f, 0f, 0f, falls);
                Blend("forearm_r", -5f, 0f, 0f, falls);
                Blend("torso", 30f, 0f, 0f, falls);
            }

            foreach (KeyValuePair<string, Vector3> kv in pose)
                if (joints.TryGetValue(kv.Key, out Transform tr))
                    tr.localRotation = Quaternion.Euler(kv.Value);
            // The model sits Shell.RigidbodyHeight below the body origin, dipping by up to 3 cm
            // with the stride.
            model.localPosition = new Vector3(0f, -Shell.RigidbodyHeight + bob, 0f);
        }
    }
}
