// Stand-in for Unity's Animator and its controller. A plain state model: the default state "Idle"
// loops, and each trigger leads to the state of its name, which plays once and returns to Idle.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        const string DefaultState = "Idle";

        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;
        public bool applyRootMotion;

        /// <summary>
        /// Every trigger set, in order, for a host to read.
        /// </summary>
        public readonly List<string> firedTriggers = new List<string>();

        // Set triggers wait here until an Update takes them, as Unity keeps a trigger until a
        // transition uses it.
        readonly List<string> setTriggers = new List<string>();
        float normalizedTime;

        /// <summary>
        /// The current state's name, for a host to read.
        /// </summary>
        public string stateName { get; private set; } = DefaultState;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                string[] triggers = runtimeAnimatorController != null && runtimeAnimatorController.triggers != null ? runtimeAnimatorController.triggers : new string[0];
                AnimatorControllerParameter[] result = new AnimatorControllerParameter[triggers.Length];
                for (int i = 0; i < triggers.Length; i++)
                {
                    result[i] = new AnimatorControllerParameter { name = triggers[i], type = AnimatorControllerParameterType.Trigger };
                }
                return result;
            }
        }

        /// <summary>
        /// As in Unity, an inactive Animator or an unknown name only logs a warning.
        /// </summary>
        public void SetTrigger(string trigger)
        {
            if (!isActiveAndEnabled || runtimeAnimatorController == null)
            {
                Debug.LogWarning("Animator is not playing an AnimatorController");
                return;
            }
            if (System.Array.IndexOf(runtimeAnimatorController.triggers ?? new string[0], trigger) < 0)
            {
                Debug.LogWarning("Parameter '" + trigger + "' does not exist.");
                return;
            }
            firedTriggers.Add(trigger);
            if (!setTriggers.Contains(trigger))
            {
                setTriggers.Add(trigger);
            }
        }

        public void ResetTrigger(string trigger)
        {
            setTriggers.Remove(trigger);
        }

        /// <summary>
        /// Takes the first set trigger (its state starts at normalized time 0), then advances the
        /// state by deltaTime times speed; a trigger state that ends goes back to Idle.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (!isActiveAndEnabled || runtimeAnimatorController == null)
            {
                return;
            }
            if (setTriggers.Count > 0)
            {
                stateName = setTriggers[0];
                setTriggers.RemoveAt(0);
                normalizedTime = 0f;
            }
            float length = runtimeAnimatorController.stateLength;
            if (length > 0f)
            {
                normalizedTime += deltaTime * speed / length;
            }
            if (stateName != DefaultState && normalizedTime >= 1f)
            {
                stateName = DefaultState;
                normalizedTime = 0f;
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            float length = runtimeAnimatorController != null ? runtimeAnimatorController.stateLength : 0f;
            return new AnimatorStateInfo { shortNameHash = StateHash(stateName), normalizedTime = normalizedTime, length = length };
        }

        public bool IsInTransition(int layerIndex)
        {
            return false;
        }

        static int StateHash(string state)
        {
            int hash = 17;
            foreach (char c in state)
            {
                hash = unchecked(hash * 31 + c);
            }
            return hash;
        }

        /// <summary>
        /// Called by EngineHost once a frame, after coroutines and before LateUpdate.
        /// </summary>
        internal static void StepAll(float seconds)
        {
            foreach (GameObject gameObject in EngineHost.AllGameObjects(false))
            {
                foreach (Animator animator in gameObject.GetComponents<Animator>())
                {
                    animator.Update(seconds);
                }
            }
        }
    }

    /// <summary>
    /// The bundle loader sets the trigger names and the length in seconds of every state.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public string[] triggers = new string[0];
        public float stateLength = 1f;
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public enum AnimatorControllerParameterType
    {
        Trigger = 9
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }
}
