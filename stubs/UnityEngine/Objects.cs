// Stand-in for the Unity engine, not Unity itself: it holds only the types and members that the
// scripts under src/ call, written from those callers, so that they build and run on this machine.
// This file: objects, components and their messages (Awake, Start, Update, OnGUI, OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// A destroyed object tests false, as a missing one does.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.destroyed;
        }

        /// <summary>
        /// Casts to GameObject, so passing a component throws here, whereas Unity also clones a
        /// component together with its GameObject.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            return Instantiate(original, ((GameObject)original).transform.position, ((GameObject)original).transform.rotation);
        }

        /// <summary>
        /// Copies a GameObject with its components (their field values) and its children, and
        /// wakes the copies.
        /// </summary>
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            GameObject source = (GameObject)original;
            GameObject copy = source.Clone(position - source.transform.position, null);
            copy.name = source.name + "(Clone)";
            copy.transform.rotation = rotation;
            copy.Wake();
            return copy;
        }

        /// <summary>
        /// Destroys at once within this call; Unity delays destruction until after the current
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;

            obj.destroyed = true;
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                    Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToArray())
                    Destroy(component);
                gameObject.transform.parent = null;
                GameObject.All.Remove(gameObject);
            }
            else
            {
                Component component = (Component)obj;
                if (component.awoken)
                    FrameLoop.Send(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
        }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf = true;

        public Transform transform { get; private set; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = Attach(new Transform());
            All.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public static GameObject Find(string name)
        {
            return All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        /// <summary>
        /// Awake runs at once on an active object, else when it is first activated.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            foreach (Transform child in transform.children)
                if (found == null && child.gameObject.activeInHierarchy)
                    found = child.gameObject.GetComponentInChildren<T>();
            return found;
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal void Wake()
        {
            if (!activeInHierarchy)
                return;
            foreach (Component component in components.ToArray())
            {
                if (component.awoken)
                    continue;
                component.awoken = true;
                FrameLoop.Send(component, "Awake");
            }
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Wake();
        }

        internal GameObject Clone(Vector3 offset, Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy.activeSelf = activeSelf;
            copy.transform.position = transform.position + offset;
            copy.transform.rotation = transform.rotation;
            copy.transform.parent = parent;
            foreach (Component component in components)
                if (!(component is Transform))
                    copy.Attach(component.Copy());
            foreach (Transform child in transform.children)
                child.gameObject.Clone(offset, copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal Component Copy()
        {
            Component copy = (Component)MemberwiseClone();
            copy.awoken = copy.started = false;
            return copy;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        /// <summary>
        /// A plain field: children don't move when their parent moves, unlike Unity, where children
        /// follow their parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform != null)
                    parentTransform.children.Remove(this);
                parentTransform = value;
                if (value != null)
                    value.children.Add(this);
            }
        }
    }

    public class Coroutine
    {
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return FrameLoop.StartCoroutine(this, routine);
        }
    }

    public class Camera : Component
    {
        /// <summary>
        /// The scene's camera: the first one on an active object.
        /// </summary>
        public static Camera main
        {
            get { return GameObject.All.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null); }
        }

        /// <summary>
        /// The screen point is ignored and the ray always runs along the camera's forward; Unity
        /// casts through that point.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            return new Ray(transform.position, transform.forward);
        }
    }

    /// <summary>
    /// The stand-in for physics: a ray from the camera hits the object that the pointer is over.
    /// </summary>
    public class Collider : Component
    {
        /// <summary>
        /// The ray and maxDistance are ignored and hitInfo stays empty; Unity tests the ray against
        /// the collider's shape.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            return Input.hovered == gameObject && gameObject.activeInHierarchy;
        }
    }
}
