// Stand-in for Unity's UI and event types (written for this project): the fields and events of
// the UI components, which hold their state; nothing is drawn and layout groups do no layout.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>Calls set in the editor: a method by name on the object at a scene path.</summary>
        internal readonly List<(object target, string method, object argument)> persistentCalls = new List<(object, string, object)>();
        public void RemoveAllListeners() { Clear(); }
        protected abstract void Clear();

        /// <summary>Each call gets its set argument, else the event's arguments; its method is a
        /// component's, else the GameObject's own (SetActive).</summary>
        protected void InvokePersistent(params object[] eventArgs)
        {
            foreach (var (target, method, argument) in persistentCalls)
            {
                var go = target as GameObject ?? UnityEngine.StandIn.Runtime.FindByPath((string)target);
                if (go == null) { Debug.LogWarning("UnityEvent target missing: " + target); continue; }
                var args = argument != null ? new[] { argument } : eventArgs;
                foreach (object c in new List<object>(go.GetComponents<Component>()) { go })
                {
                    var m = c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (m == null || m.GetParameters().Length > Math.Max(1, args.Length)) continue;
                    var ps = m.GetParameters();
                    var values = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        var arg = i < args.Length ? args[i] : null;
                        values[i] = arg == null || ps[i].ParameterType.IsInstanceOfType(arg) ? arg : Convert.ChangeType(arg, ps[i].ParameterType);
                    }
                    m.Invoke(c, values);
                    break;
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) { listeners.Add(a); }
        public void RemoveListener(UnityAction a) { listeners.Remove(a); }
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); InvokePersistent(); }
        protected override void Clear() { listeners.Clear(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) { listeners.Add(a); }
        public void RemoveListener(UnityAction<T0> a) { listeners.Remove(a); }
        public void Invoke(T0 arg) { foreach (var l in listeners.ToArray()) l(arg); InvokePersistent(arg); }
        protected override void Clear() { listeners.Clear(); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        readonly List<UnityAction<T0, T1>> listeners = new List<UnityAction<T0, T1>>();
        /// <summary>
        /// This two-argument event has no AddListener or RemoveListener in this stub, unlike
        /// Unity's UnityEvent&lt;T0, T1&gt;, so only persistent calls can react to it.
        /// </summary>
        public void Invoke(T0 a, T1 b) { foreach (var l in listeners.ToArray()) l(a, b); InvokePersistent(a, b); }
        protected override void Clear() { listeners.Clear(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnTransformParentChanged() { }
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public class EventSystem : UIBehaviour
    {
    }
}

namespace UnityEngine
{
    public class Sprite : Object
    {
        /// <summary>
        /// Every sprite reports a fixed 100 by 100 rect and unit bounds in this stub, while a Unity
        /// Sprite gives the area and bounds of its own texture region.
        /// </summary>
        public Rect rect { get { return new Rect(0, 0, 100, 100); } }
        public Bounds bounds { get { return new Bounds(Vector3.zero, Vector3.one); } }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
        /// <summary>
        /// ForceUpdateCanvases is empty in this stub, whereas Unity rebuilds canvas layouts and
        /// geometry at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
    }

    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public int resizeTextMaxSize = 40;
    }


    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool m_IsOn;
        public bool isOn
        {
            get { return m_IsOn; }
            set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); }
        }
    }

    public class InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        /// <summary>The Text that shows what is typed.</summary>
        public Text textComponent;
        /// <summary>
        /// The setter invokes onValueChanged on every assignment, even when the text does not
        /// change, unlike Unity's InputField, which returns early when the new text equals the old.
        /// </summary>
        public string text { get { return m_Text; } set { m_Text = value ?? ""; if (textComponent != null) textComponent.text = m_Text; onValueChanged.Invoke(m_Text); } }
    }

    public class CanvasScaler : UIBehaviour
    {
        public float matchWidthOrHeight;
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperRight = 2 }
}
