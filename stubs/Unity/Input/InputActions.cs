// Stand-in for UnityEngine.InputSystem (Input System 1.x): the project-wide action asset (InputSystem.actions) with its maps, actions and bindings, as data the game stand-in fills.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; }
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        private readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        public void AddActionMap(InputActionMap map)
        {
            m_Maps.Add(map);
        }

        public IEnumerator<InputAction> GetEnumerator() => m_Maps.SelectMany(m => m.actions).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public IReadOnlyList<InputAction> actions => m_Actions;

        public InputAction AddAction(string name, string binding = null)
        {
            var action = new InputAction(name, binding) { actionMap = this };
            m_Actions.Add(action);
            return action;
        }
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> m_Bindings = new List<InputBinding>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }

        public InputActionMap actionMap { get; internal set; }

        public IReadOnlyList<InputBinding> bindings => m_Bindings;

        public void AddBinding(string path, string groups = null)
        {
            m_Bindings.Add(new InputBinding { path = path, groups = groups });
        }

    }

    public struct InputBinding
    {
        public string path { get; set; }

        public string groups { get; set; }

        /// <summary>
        /// Always the plain path here, while the Input System returns the override path when one is
        /// set.
        /// </summary>
        public string effectivePath => path;
    }
}
