/*
 * Steers a Rigidbody agent each frame with one behaviour chosen by SteeringForceType: seek, flee
 * or a slowing arrival toward Target, a random wander, or flocking built from alignment, cohesion
 * and separation. Each behaviour turns a desired velocity of length MaxForce into a correction by
 * subtracting the current velocity. Update then drops the vertical part, applies the result scaled
 * by mass and turns the agent to face its motion. In flocking, Update must refresh _agents before
 * Cohesion and Separation read it.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.AI
{
    [RequireComponent(typeof(Rigidbody))]
    public class SteeringBehaviour : MonoBehaviour
    {
        //Fields
        [Header("Agent sight")]
        public float InsightRadius = 100;
        /// <summary>
        /// This value and InsightRadius are compared with squared distances in IsTooClose and
        /// IsInSight, so 30 means about 5.48 units and 100 means 10.
        /// </summary>
        public float SeparationRadius = 30;

        [Header("Floking weights")]
        public float SeparationWeight = 1; //Unikanieenia kolizji
        public float CohesionWeight = 1; //Spójnoœci
        public float AlignmentWeight = 1; //Wyrównania

        [Header("Wander")]
        public float WanderCircleDistance = 1;
        public float WanderCircleRadius = 1;
        /// <summary>
        /// Start replaces this with a random angle within plus or minus its inspector value, and
        /// each Wander call then drifts it.
        /// </summary>
        public float WanderDisplacementAngle = 10;
        public float WanderAngleChange = 5;

        public Vector3 Target;
        public SteeringForceType SteeringForceType;
        public Rigidbody RigidBody { get; private set; }
        /// <summary>
        /// Sets the length of every desired velocity, and in flocking the length of the combined
        /// force.
        /// </summary>
        public float MaxForce;

        /// <summary>
        /// Filled only in the Floking case of Update, just before Cohesion and Separation iterate
        /// it.
        /// </summary>
        private List<SteeringBehaviour> _agents;
        private SphereCollider _sphereCollider;
        private Animal _animal;

        /// <summary>
        /// Half the diagonal of the sphere collider's world bounds; it relies on Start having found
        /// a SphereCollider.
        /// </summary>
        public float DistanceApproximation
        {
            get
            {
                return this._sphereCollider.bounds.extents.magnitude;
            }
        }

        private void Start()
        {
            this._animal = GetComponent<Animal>();
            this._sphereCollider = GetComponent<SphereCollider>();
            this.RigidBody = GetComponent<Rigidbody>();

            // With the default 10 the starting angle falls in [-10, 10], so agents with the same
            // settings head off differently.
            this.WanderDisplacementAngle = UnityEngine.Random.Range(-this.WanderDisplacementAngle, this.WanderDisplacementAngle);
        }

        private void Update()
        {
            // None stops the body outright each frame instead of letting it coast.
            if (SteeringForceType == SteeringForceType.None)
            {
                this.RigidBody.velocity = new Vector3(0, 0, 0);
                return;
            }

            Vector3 force = new Vector3(0, 0, 0);
            switch (this.SteeringForceType)
            {
                case SteeringForceType.Seek:
                    force = this.Seek();
                    break;
                case SteeringForceType.Flee:
                    // Zeroing velocity first means Flee subtracts nothing, so the force equals the
                    // full desired flee velocity.
                    this.RigidBody.velocity = new Vector3(0, 0, 0);
                    force = this.Flee();
                    break;
                case SteeringForceType.Arrival:
                    force = this.Arrival();
                    break;
                case SteeringForceType.Wander:
                    force = this.Wander();
                    break;
                case SteeringForceType.Floking:
                    // The list is rebuilt every frame without this agent, so Cohesion and
                    // Separation never count the agent itself.
                    _agents = FindObjectsOfType<SteeringBehaviour>().ToList();
                    _agents.Remove(this);
                    // Normalizing the weighted sum means the weights change only the direction;
                    // the force length is always MaxForce unless the sum is zero.
                    force = ((AlignmentWeight * this.Alignment()) +
                        (CohesionWeight * this.Cohesion()) +
                        (SeparationWeight * this.Separation())).normalized * MaxForce;
                    break;

            }

            // Keeps steering in the horizontal plane, and multiplying by mass makes the applied
            // acceleration equal the computed force.
            force.y = 0;
            this.RigidBody.AddForce(force * this.RigidBody.mass);

            // Facing is updated only while moving, so a stopped agent keeps its last heading.
            if (this.RigidBody.velocity != new Vector3(0, 0, 0)) transform.forward = this.RigidBody.velocity;
        }

        public Vector3 Velocity
        {
            get
            {
                return this.RigidBody.velocity;
            }
        }

        #region Steering methods (Seek, Flee, Arrival, Wander)
        /// <summary>
        /// With the target 10 units ahead on x, MaxForce 5 and velocity (2,0,0), desired is (5,0,0)
        /// and the result is (3,0,0).
        /// </summary>
        private Vector3 Seek(Vector3? pos = null)
        {
            var target = pos ?? this.Target;
            Vector3 desired = (target - this.transform.position).normalized * this.MaxForce;
            return desired - this.RigidBody.velocity;
        }

        /// <summary>
        /// The mirror of Seek: desired points from the target to this agent.
        /// </summary>
        private Vector3 Flee(Vector3? pos = null)
        {
            var target = pos ?? this.Target;
            Vector3 desired = (this.transform.position - target).normalized * this.MaxForce;
            return desired - this.RigidBody.velocity;
        }

        /// <summary>
        /// Beyond 10 units this acts like Seek; closer in, desired shrinks linearly, so at 4 units
        /// with MaxForce 5 its length is 2.
        /// </summary>
        private Vector3 Arrival(Vector3? pos = null)
        {
            var target = pos ?? this.Target;
            Vector3 toTarget = target - this.transform.position;
            Vector3 desired = toTarget.normalized * this.MaxForce;

            float interpolationValue = 10;
            if (toTarget.magnitude < interpolationValue)
            {
                desired *= (toTarget.magnitude / interpolationValue);
            }

            return desired - this.RigidBody.velocity;
        }
        #endregion

        #region Floking methods (Alignment, Separation, Cohesion)
        /// <summary>
        /// Queries the scene itself instead of reading _agents, then averages neighbours'
        /// velocities and returns only the direction.
        /// </summary>
        private Vector3 Alignment()
        {
            SteeringBehaviour[] agents = GameObject.FindObjectsOfType<SteeringBehaviour>();
            // Compared with a squared distance, so neighbours count within about 7.07 units.
            float alignementRaduis = 50;
            int count = 0;
            Vector3 alignement = new Vector3(0, 0, 0);
            foreach (var agent in agents)
            {
                if (agent != this)
                {
                    if ((agent.transform.position - this.transform.position).sqrMagnitude < alignementRaduis)
                    {
                        alignement += agent.Velocity;
                        count++;
                    }
                }
            }
            if (count > 0)
                alignement /= count;

            return alignement.normalized;
        }

        /// <summary>
        /// Averages the positions of agents in sight but not too close, then seeks that centre; it
        /// returns zero when none qualify.
        /// </summary>
        private Vector3 Cohesion()
        {
            int count = 0;
            Vector3 cohesion = new Vector3(0, 0, 0);
            foreach (var agent in _agents)
            {
                if (this.IsInSight(agent.transform.position) && !this.IsTooClose(agent.transform.position))
                {
                    cohesion += agent.transform.position;
                    count++;
                }
            }

            if (count == 0) return Vector3.zero;

            cohesion /= count;
            return this.Seek(cohesion);
        }

        /// <summary>
        /// Averages the positions of agents that are too close and flees from that centre; it
        /// returns zero when none are.
        /// </summary>
        private Vector3 Separation()
        {
            int count = 0;
            Vector3 separation = new Vector3(0, 0, 0);
            foreach (var agent in _agents)
            {
                if (this.IsTooClose(agent.transform.position))
                {
                    separation += agent.transform.position;
                    count++;
                }
            }

            if (count == 0) return Vector3.zero;

            separation /= count;
            return this.Flee(separation);
        }
        #endregion

        #region Void - Wander
        /// <summary>
        /// Projects a circle WanderCircleDistance ahead and steers toward a point on its rim at
        /// WanderDisplacementAngle around the vertical axis.
        /// </summary>
        private Vector3 Wander()
        {
            Vector3 circleCenter = this.transform.forward.normalized * this.WanderCircleDistance + this.transform.position;
            Vector3 displacement = Quaternion.AngleAxis(WanderDisplacementAngle, Vector3.up) * this.transform.forward.normalized * this.WanderCircleRadius;
            Vector3 pointOnCircle = displacement + circleCenter;
            Vector3 desired = (pointOnCircle - this.transform.position).normalized * this.MaxForce;

            // The angle changes after the force is computed, so each frame uses the previous
            // frame's angle.
            this.WanderDisplacementAngle += UnityEngine.Random.Range(-this.WanderAngleChange / 2, this.WanderAngleChange / 2);
            return desired - this.RigidBody.velocity;
        }
        #endregion

        #region Void - Distance checkers
        private bool IsInSight(Vector3 pos)
        {
            return (pos - this.transform.position).sqrMagnitude < this.InsightRadius;
        }

        private bool IsTooClose(Vector3 pos)
        {
            return (pos - this.transform.position).sqrMagnitude < this.SeparationRadius;
        }
        #endregion

        /// <summary>
        /// A full 3D distance including height, unlike the applied force, which ignores y.
        /// </summary>
        public float DistanceToTarget
        {
            get
            {
                Vector3 v = this.Target - this.transform.position;
                return v.magnitude;
            }
        }
    }
}
