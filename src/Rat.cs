/*
 * Drives one rat in one of two modes. On the host, BeginHost adds a NavMeshAgent, and each Update
 * runs Think, a wander, chase and flee state machine that steers the agent and calls back into
 * Rats to bite or despawn. On a client, BeginPuppet marks the rat as a replica, and Update eases
 * it toward the position and yaw last passed to ApplyNetState. Both modes then estimate speed from
 * the distance actually moved, time their squeaks and animate the body, legs and tail. Configure
 * supplies those parts and the audio source, and Animate and Squeak skip any that were not given.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace Infected
{
    // One rat: its model parts, its voice, a nav-mesh agent on the host, and a small brain.
    internal class Rat : MonoBehaviour
    {
        /// <summary>
        /// WanderSpeed is also the speed at which the walk animation reaches full strength in
        /// Animate.
        /// </summary>
        private const float WanderSpeed = 2.5f;
        private const float ChaseSpeed = 7f;
        private const float FleeSpeed = 9f;
        /// <summary>
        /// This is measured horizontally only, and Chase separately requires the height difference
        /// to be under 1.3 units.
        /// </summary>
        private const float BiteRange = 1.1f;
        private const float GiveUpAfter = 5f; // seconds without line of sight before the chase is dropped
        private const float HopSeconds = 0.25f;

        /// <summary>
        /// The id keys this rat in the Rats dictionary and in every network message about it.
        /// </summary>
        internal int Id;
        /// <summary>
        /// This is set only on the host. It is the player the rat was spawned for, used to cap rats
        /// per player and to centre wandering.
        /// </summary>
        internal PlayerControllerB Home;

        private bool puppet; // client replica: positions come off the wire
        private NavMeshAgent agent;
        private AudioSource voice;
        private Transform body;
        private Transform[] tailSegments;
        private Transform[] legs;

        private enum State { Wander, Chase, Flee }
        /// <summary>
        /// On replicas this mirrors the host's chase flag, except for Flee, which a replica sets on
        /// its own in PlayBite.
        /// </summary>
        private State state;
        private PlayerControllerB chasing;
        private float lifetime;
        private float nextPath;
        private float nextSqueak;
        private float lastSawTarget;
        private float fleeUntil;
        /// <summary>
        /// Starting at -10 puts the hop window (now minus hopStarted under 0.25 s) well in the
        /// past, so no hop plays at spawn.
        /// </summary>
        private float hopStarted = -10f;
        internal bool IsChasing => state == State.Chase;

        // --- puppet state, from the host ---
        private Vector3 netPosition;
        private float netYaw;

        // --- speed estimation, so the animation still works for puppets ---
        private Vector3 lastPosition;
        private float speed;

        internal void Configure(Transform bodyPivot, Transform[] tail, Transform[] legPivots, AudioSource audio)
        {
            body = bodyPivot;
            tailSegments = tail;
            legs = legPivots;
            voice = audio;
        }

        // ---------------- host ----------------

        internal void BeginHost(int id, PlayerControllerB home)
        {
            Id = id;
            Home = home;
            state = State.Wander;
            // Lifetime counts down in Think, and the rat despawns when it runs out unless it is
            // mid-chase.
            lifetime = Random.Range(90f, 150f);
            nextSqueak = Time.time + Random.Range(0.5f, 2f);
            lastPosition = transform.position;

            // Only the host gets an agent, so replicas never pathfind and only follow broadcast
            // positions.
            agent = gameObject.AddComponent<NavMeshAgent>();
            agent.radius = 0.15f;
            agent.height = 0.3f;
            agent.baseOffset = 0f;
            agent.acceleration = 30f;
            agent.angularSpeed = 720f;
            agent.stoppingDistance = 0f;
            // Without braking or avoidance, the agent keeps full speed right up to the player
            // instead of slowing or steering around others near the end of its path.
            agent.autoBraking = false;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            // Warp snaps the new agent onto the nav mesh at the spawn point, so isOnNavMesh holds
            // on the first Think.
            agent.Warp(transform.position);
            agent.speed = WanderSpeed;
        }

        // ---------------- client ----------------

        internal void BeginPuppet(int id)
        {
            Id = id;
            puppet = true;
            state = State.Wander;
            nextSqueak = Time.time + Random.Range(0.5f, 2f);
            // Starting the targets at the current transform stops FollowNetState from snapping the
            // replica to the world origin before the first move message arrives.
            netPosition = transform.position;
            netYaw = transform.eulerAngles.y;
            lastPosition = transform.position;
        }

        internal void ApplyNetState(Vector3 position, float yaw, bool isChasing)
        {
            netPosition = position;
            netYaw = yaw;
            if (state != State.Flee) state = isChasing ? State.Chase : State.Wander; // a fleeing replica stays fleeing
        }

        // Plays the bite on every machine; a replica also switches to fleeing.
        internal void PlayBite()
        {
            // Restarting hopStarted triggers the 0.25 s hop in Animate on every machine that runs
            // this.
            hopStarted = Time.time;
            Squeak(1f);
            if (puppet) state = State.Flee;
        }

        // ---------------- both ----------------

        private void Update()
        {
            // When Think returns false the rat has just been despawned, so the speed, squeak and
            // animation work is skipped for that frame.
            if (puppet) FollowNetState();
            else if (!Think()) return;

            // Speed comes off actual movement, so the leg cycle works the same for
            // host rats and replicas.
            float instantaneous = (transform.position - lastPosition).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            // This is exponential smoothing that does not depend on frame rate: at 60 fps the
            // factor is 1 - e^(-10 × 0.0167), about 0.15, so the estimate moves roughly 15% toward
            // the new reading each frame.
            speed = Mathf.Lerp(speed, instantaneous, 1f - Mathf.Exp(-10f * Time.deltaTime));
            lastPosition = transform.position;

            if (Time.time >= nextSqueak)
            {
                // Chasing rats squeak every 0.4 to 1.1 s at full volume, and other states every
                // 2.5 to 6 s at 0.7 volume.
                nextSqueak = Time.time + (state == State.Chase
                    ? Random.Range(0.4f, 1.1f)
                    : Random.Range(2.5f, 6f));
                Squeak(state == State.Chase ? 1f : 0.7f);
            }

            Animate();
        }

        private void FollowNetState()
        {
            // Ease toward the latest reported spot; snap there if it's more than 5 units off.
            if ((netPosition - transform.position).sqrMagnitude > 25f)
            {
                transform.position = netPosition;
            }
            else
            {
                // This uses the same frame-rate-independent easing at rate 12, which closes about
                // 18% of the gap per frame at 60 fps. Broadcasts arrive every 0.1 s, so the
                // replica trails the host slightly.
                transform.position = Vector3.Lerp(transform.position, netPosition, 1f - Mathf.Exp(-12f * Time.deltaTime));
            }
            // Only yaw comes over the wire, so the replica stays upright and turns about the
            // vertical axis alone.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, netYaw, 0f), 1f - Mathf.Exp(-12f * Time.deltaTime));
        }

        // ---------------- brain (host only) ----------------

        private bool Think()
        {
            if (agent == null || !agent.isOnNavMesh)
            {
                Rats.HostDespawn(this); // pushed off the mesh; just remove it
                return false;
            }

            lifetime -= Time.deltaTime;
            // A rat that is chasing keeps going past its lifetime until it bites or gives up, and
            // then despawns on the next frame outside Chase.
            if (lifetime <= 0f && state != State.Chase)
            {
                Rats.HostDespawn(this);
                return false;
            }

            switch (state)
            {
                case State.Wander: Wander(); break;
                case State.Chase: Chase(); break;
                case State.Flee:
                    // Fleeing lasts 4 s, set in RunOff, and then the rat is removed whether or not
                    // it reached its escape point.
                    if (Time.time >= fleeUntil) { Rats.HostDespawn(this); return false; }
                    break;
            }
            return true;
        }

        private void Wander()
        {
            agent.speed = WanderSpeed;
            PlayerControllerB target = NearestVisiblePlayer();
            if (target != null)
            {
                chasing = target;
                state = State.Chase;
                // Setting nextPath to 0 makes Chase path to the target on the very next frame.
                nextPath = 0f;
                lastSawTarget = Time.time;
                Squeak(1f);
                return;
            }

            // A new wander point is picked when the 6 to 12 s timer expires or when the agent has
            // nearly arrived (under 0.5 units left and no path pending).
            if (Time.time >= nextPath || (!agent.pathPending && agent.remainingDistance < 0.5f))
            {
                nextPath = Time.time + Random.Range(6f, 12f);
                // Wander near the player this rat was sent after while they're still a valid
                // target; otherwise near where the rat is.
                Vector3 home = IsValidTarget(Home) ? Home.transform.position : transform.position;
                Vector3? point = Rats.RandomNodeNear(home, 0f, 18f);
                // If no node within 18 units turns up in the 12 random tries, one more try is made
                // at up to 60 units, and if that also fails the agent keeps its old destination.
                if (point == null) point = Rats.RandomNodeNear(home, 0f, 60f);
                if (point != null) agent.SetDestination(point.Value);
            }
        }

        private void Chase()
        {
            // A target that died, disconnected or left the facility ends the chase, and nextPath =
            // 0 makes Wander pick a point at once.
            if (!IsValidTarget(chasing)) { state = State.Wander; nextPath = 0f; return; }

            agent.speed = ChaseSpeed;
            Vector3 toTarget = chasing.transform.position - transform.position;
            // Example: a player 1.0 unit away horizontally on a floor 2 units up gives |y| = 2 ≥
            // 1.3, so no bite happens through the floor.
            if (Mathf.Abs(toTarget.y) < 1.3f && new Vector2(toTarget.x, toTarget.z).magnitude < BiteRange)
            {
                Bite(chasing);
                return;
            }

            if (CanSee(chasing)) lastSawTarget = Time.time;
            else if (Time.time - lastSawTarget > GiveUpAfter) { state = State.Wander; nextPath = 0f; return; }

            if (Time.time >= nextPath)
            {
                // The chase re-paths at most five times a second toward the target's current
                // position.
                nextPath = Time.time + 0.2f;
                agent.SetDestination(chasing.transform.position);
            }
        }

        private void Bite(PlayerControllerB victim)
        {
            // The day's bites are all gone: this rat doesn't get to bite anyone, and running
            // off is how it stops.
            if (Rats.BitesUsedUp) { RunOff(); return; }
            // The rat starts fleeing before HostBite runs. HostBite skips the biting rat when it
            // tells the others to run off, and on the host PlayBite does not change state, so the
            // flee set here is what ends this rat.
            RunOff();
            Rats.HostBite(this, victim);
        }

        // Called on every rat when the day's last bite lands: whatever it was doing, it's done
        // with you now. Cheap to call more than once; after the first call it's already fleeing.
        internal void RunOff()
        {
            // The agent checks make a rat with no agent, such as a replica, ignore the call
            // entirely.
            if (state == State.Flee || agent == null || !agent.isOnNavMesh) return;
            state = State.Flee;
            fleeUntil = Time.time + 4f;
            agent.speed = FleeSpeed;
            // The escape point lies 12 to 40 units away. If none is found the agent keeps its old
            // destination at flee speed, and the rat still despawns after 4 s.
            Vector3? escape = Rats.RandomNodeNear(transform.position, 12f, 40f);
            if (escape != null) agent.SetDestination(escape.Value);
        }

        // ---------------- shared ----------------

        private PlayerControllerB NearestVisiblePlayer()
        {
            PlayerControllerB best = null;
            float bestDistance = float.MaxValue;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsValidTarget(player)) continue;
                float distance = Vector3.Distance(transform.position, player.transform.position);
                // Distance is checked before CanSee, so the linecast only runs for players closer
                // than the best found so far.
                if (distance >= bestDistance) continue;
                if (!CanSee(player)) continue;
                best = player;
                bestDistance = distance;
            }
            return best;
        }

        private static bool IsValidTarget(PlayerControllerB player)
        {
            // A valid target is a live, player-controlled player inside the facility. Anyone else
            // is ignored for spotting, chasing and as a wander centre.
            return player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory;
        }

        private bool CanSee(PlayerControllerB player)
        {
            // The range is measured from the rat to a point 1.5 units above the player's feet, and
            // the sight line starts 0.2 units above the rat.
            Vector3 eyes = player.transform.position + Vector3.up * 1.5f;
            if (Vector3.Distance(transform.position, eyes) > Plugin.RatDetectionRange.Value) return false;
            // Linecast returns true when something on the mask blocks the line, so the player
            // counts as seen only when nothing does.
            return !Physics.Linecast(
                transform.position + Vector3.up * 0.2f, eyes,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        private void Squeak(float volume)
        {
            if (voice == null) return;
            // A random pitch of 0.9 to 1.15 keeps repeated squeaks from sounding identical.
            voice.pitch = Random.Range(0.9f, 1.15f);
            voice.PlayOneShot(RatModel.RandomSqueak(), volume);
        }

        private void Animate()
        {
            // Gait speed rises with movement: standing still gives 6 rad/s, and wander speed 2.5
            // gives 6 + 12.5 = 18.5 rad/s.
            float cycle = Time.time * (6f + speed * 5f);
            // Strength is 0 at rest and reaches 1 at wander speed or faster, which scales the bob,
            // leg swing and part of the tail swing.
            float strength = Mathf.Clamp01(speed / WanderSpeed);

            if (body != null)
            {
                // The hop is a half sine over 0.25 s that peaks at 0.25 units at 0.125 s. It is
                // added to the walk bob, and the body also shifts forward by half the hop.
                float hop = Time.time - hopStarted < HopSeconds
                    ? Mathf.Sin((Time.time - hopStarted) / HopSeconds * Mathf.PI) * 0.25f
                    : 0f;
                body.localPosition = new Vector3(
                    0f,
                    Mathf.Abs(Mathf.Sin(cycle)) * 0.025f * strength + hop,
                    hop * 0.5f);
            }

            if (legs != null)
            {
                for (int i = 0; i < legs.Length; i++)
                {
                    // legs 0 and 3 swing together, 1 and 2 opposite them
                    float offset = (i == 0 || i == 3) ? 0f : Mathf.PI;
                    // Each leg swings up to ±45 degrees about its local x axis, scaled by
                    // strength.
                    legs[i].localRotation = Quaternion.Euler(Mathf.Sin(cycle + offset) * 45f * strength, 0f, 0f);
                }
            }

            if (tailSegments != null)
            {
                for (int i = 0; i < tailSegments.Length; i++)
                {
                    // Each tail segment lags the one before it by 0.8 rad, which sends a wave down
                    // the tail. The swing is 10 degrees at rest and 22 degrees at full strength.
                    tailSegments[i].localRotation = Quaternion.Euler(
                        -4f,
                        Mathf.Sin(Time.time * 7f - i * 0.8f) * (10f + 12f * strength),
                        0f);
                }
            }
        }
    }
}
