// Stand-in for the Unity engine with its UI and TextMeshPro, which cannot be had here: objects,
// components, transforms, and the frame that sends Awake, Update, LateUpdate and OnDestroy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity makes a destroyed object compare equal to null, but this stub keeps == as plain
    /// reference equality, so a reference to a destroyed object stays non-null.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }
        /// <summary>
        /// Destruction here happens at once, children first; Unity delays Destroy until after the
        /// current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            }
            else if (obj is Component component && component.gameObject.components.Remove(component) && component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Remove(behaviour);
                behaviour.Send("OnDestroy");
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
        }
        /// <summary>
        /// Only the flag changes: behaviours on an inactive object still get Update and LateUpdate
        /// from RunFrame, whereas Unity stops updating them and sends OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
                behaviour.Send("Awake");
            }
            return component;
        }
        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!activeSelf && !includeInactive) return null;
            T found = GetComponent<T>();
            foreach (Transform child in transform.children) found ??= child.gameObject.GetComponentInChildren<T>(includeInactive);
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = [];
        // The engine calls its messages whatever their access, so they are found by reflection.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = [];
        private Transform m_parent;
        public Vector3 position { get; set; }
        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.children.Remove(this);
                m_parent = value;
                value?.children.Add(this);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        // With equal anchors, as here, the size along an axis is the size delta's.
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }

    public record struct Vector2(float x, float y)
    {
        public override readonly string ToString() => "(" + x + ", " + y + ")";
    }

    public record struct Vector3(float x, float y, float z);

    public struct Quaternion
    {
        public static Quaternion identity => new();
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Random
    {
        public static float value => System.Random.Shared.NextSingle();
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        // One frame of the engine, as the host drives it: Update on every live behaviour, then LateUpdate.
        public static void RunFrame(float dt)
        {
            deltaTime = dt;
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray()) behaviour.Send("Update");
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray()) behaviour.Send("LateUpdate");
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public event Action onClick;
        // The pointer's click: a button that is not interactable ignores it.
        public void Click()
        {
            if (interactable) onClick?.Invoke();
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
