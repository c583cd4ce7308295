/*
 * Tracks one timed foraging attempt by the local player on a pickable and decides each frame
 * whether it is running, finished, cancelled or no longer valid. The caller builds it with the
 * intercepted interaction method and its arguments, then calls Start to stamp the start time and
 * position. The caller then polls Tick, and once Tick reports Completed it replays the stored call
 * through InvokeOriginalInteraction. Stop makes Tick report Cancelled and turns Active false.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BeastRunes.Patches
{
    internal sealed class ForageWorkSession
    {
        /// <summary>
        /// Tick returns Cancelled after Stop or a cancel input, Invalid when a precondition no
        /// longer holds, Completed once Progress reaches 1, and Running otherwise.
        /// </summary>
        internal enum WorkState
        {
            Running,
            Completed,
            Cancelled,
            Invalid
        }

        private readonly MethodBase _originalMethod;
        private readonly object[] _originalArguments;
        private readonly float _duration;
        private readonly float _maxDistance;
        private readonly float _moveCancelDistance;
        private readonly float _moveCancelThresholdSqr;

        private float _startedAt;
        private Vector3 _startPosition;
        /// <summary>
        /// Prevents the same Use press that started the session from cancelling it. The session
        /// arms only after Use has been seen released, and only then does a fresh Use press cancel.
        /// </summary>
        private bool _armedForUseCancel = false;
        private bool _stopped = false;

        public Pickable Target { get; }
        public Player Player { get; }
        /// <summary>
        /// The player's position at Start, used as the horizontal anchor of the crouch pose.
        /// </summary>
        public Vector3 LockPosition => _startPosition;

        public bool Active => !_stopped && Target != null && Player != null;

        public float Progress
        {
            get
            {
                // A stopped session or a zero duration reports 0 rather than dividing by zero.
                if (!Active || _duration <= 0f)
                    return 0f;

                // Elapsed time over duration, clamped. For example, with a duration of 1.2 s, 0.6
                // s elapsed gives 0.5 and 1.5 s elapsed clamps to 1.
                return Mathf.Clamp01((Time.time - _startedAt) / _duration);
            }
        }

        public ForageWorkSession(
            Pickable target,
            Player player,
            MethodBase originalMethod,
            object[] originalArguments,
            float duration,
            float maxDistance,
            float moveCancelDistance,
            float moveCancelThresholdSqr)
        {
            Target = target;
            Player = player;
            _originalMethod = originalMethod;
            // A null argument list becomes an empty array, so the later reflective Invoke always
            // gets a non-null array.
            _originalArguments = originalArguments ?? Array.Empty<object>();
            // The inputs are clamped: duration is at least 0, maximum distance at least 0.5 m, and
            // the move-cancel values at least 0.05 and 0.
            _duration = Mathf.Max(0f, duration);
            _maxDistance = Mathf.Max(0.5f, maxDistance);
            _moveCancelDistance = Mathf.Max(0.05f, moveCancelDistance);
            _moveCancelThresholdSqr = Mathf.Max(0f, moveCancelThresholdSqr);
        }

        public void Start()
        {
            _startedAt = Time.time;
            _startPosition = Player != null ? Player.transform.position : Vector3.zero;
            _armedForUseCancel = false;
            _stopped = false;
        }

        public void Stop()
        {
            _stopped = true;
        }

        public WorkState Tick()
        {
            if (_stopped)
                return WorkState.Cancelled;

            if (!StillValid())
                return WorkState.Invalid;

            if (!_armedForUseCancel)
            {
                if (!ZInput.GetButton("Use"))
                    _armedForUseCancel = true;
            }
            else if (ZInput.GetButtonDown("Use"))
            {
                return WorkState.Cancelled;
            }
            
            // Attack inputs cancel whether or not the Use cancel has been armed.
            if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("SecondaryAttack"))
                return WorkState.Cancelled;

            // Completion is checked after every cancel test, so a cancel input in the same frame
            // as completion wins.
            if (Progress >= 1f)
                return WorkState.Completed;

            return WorkState.Running;
        }

        private bool StillValid()
        {
            if (Target == null || Player == null)
                return false;

            if (Player != Player.m_localPlayer || Player.IsDead())
                return false;

            // The player must still hold a knife-skill weapon with durability left, if that weapon
            // uses durability. Switching away from the knife therefore invalidates the session.
            ItemDrop.ItemData weapon = Player.GetCurrentWeapon();
            if (weapon == null ||
                weapon.m_shared == null ||
                weapon.m_shared.m_skillType != Skills.SkillType.Knives ||
                (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f))
            {
                return false;
            }

            if (Player.InAttack() || Player.InDodge() || Player.IsStaggering() || Player.IsKnockedBack())
                return false;

            // Measured from the player's centre point to the pickable's transform, against the
            // maximum distance clamped in the constructor.
            float distance = Vector3.Distance(Player.GetCenterPoint(), Target.transform.position);

            if (distance > _maxDistance)
                return false;

            return true;
        }

        public object InvokeOriginalInteraction()
        {
            if (_originalMethod == null || Target == null)
                return null;

            // Only a MethodInfo is replayed, and its return value comes back boxed. Any other
            // MethodBase, such as a constructor, yields null.
            if (_originalMethod is MethodInfo method)
                return method.Invoke(Target, _originalArguments);

            return null;
        }
    }
}
