// Stand-in for Unity's Input System package (UnityEngine.InputSystem) and the Collections package (Unity.Collections).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private bool pressed;

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }
        public bool IsPressed() => pressed;

        /// <summary>Stand-in driver: holds the control down or lets it go.</summary>
        public void SetPressed(bool value) => pressed = value;
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputAction> actions = new List<InputAction>();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction a = actions.Find(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'", nameof(actionNameOrId));
            return a;
        }

        /// <summary>Stand-in: adds a named action to the asset.</summary>
        public InputAction AddAction(string name)
        {
            var a = new InputAction(name);
            actions.Add(a);
            return a;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}
