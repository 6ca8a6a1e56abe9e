/*
 * Dispatches input to callbacks once per frame, stays alive across scene loads, and is reached
 * through a static Instance set in Awake. Callers register callbacks for one key being held,
 * pressed or released, for any key in those states, for a named axis passing a threshold, and for
 * the mouse position. Key and any-key registrations are queued and applied inside Update only
 * after that group's callbacks have run, because those callbacks loop over the live action lists.
 * Axis and mouse registrations apply at once, because Update loops over copies of them. Every
 * registration method needs Awake to have built the collections first.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class InputManager : MonoBehaviour
{
    public static InputManager Instance { get; private set; }

    /// <summary>
    /// Holds one Key entry per KeyCode, created on first use by GetListener and never removed; an
    /// entry whose action list is empty is still checked each frame but calls nothing.
    /// </summary>
    private List<Key> _keyListeners;
    private List<Key> _keyDownListeners;
    private List<Key> _keyUpListeners;
    /// <summary>
    /// Drained first in, first out, so an Add followed by a Remove of the same action before the
    /// next drain leaves nothing registered, while a Remove followed by an Add leaves it
    /// registered.
    /// </summary>
    private Queue<KeyModification> _keyModifications;

    /// <summary>
    /// Holds one Axis per name, created by GetAxis on the first add or remove for that name.
    /// </summary>
    private List<Axis> _axisListeners;

    private List<Action<Vector2>> _mouseListeners;


    // This is a list of all avaliable keys since otherwise we would have to
    // loop over all the possible keycodes.
    private List<KeyCode> _avaliableKeys;

    /// <summary>
    /// Each callback here gets the KeyCode of every key found in the matching state; these lists
    /// change only through _modifications.
    /// </summary>
    private List<Action<KeyCode>> _listeners;
    private List<Action<KeyCode>> _downListeners;
    private List<Action<KeyCode>> _upListeners;
    private Queue<ListenerModification> _modifications;

    /// <summary>
    /// Queues the add rather than adding, because Update loops over _listeners directly and a
    /// change made inside a callback would break that loop. An Update applies the queue only after
    /// its own any-key callbacks have run, so a new listener is first called on the following
    /// Update.
    /// </summary>
    public void AddListener(Action<KeyCode> listener)
    {
        ListenerModification modification = new ListenerModification();
        modification.ModificationType = ModificationType.ADD;
        modification.List = _listeners;
        modification.Action = listener;
        _modifications.Enqueue(modification);
    }

    /// <summary>
    /// Queued like AddListener; List.Remove drops only the first matching delegate, so an action
    /// added twice needs two removals.
    /// </summary>
    public void RemoveListener(Action<KeyCode> listener)
    {
        ListenerModification modification = new ListenerModification();
        modification.ModificationType = ModificationType.REMOVE;
        modification.List = _listeners;
        modification.Action = listener;
        _modifications.Enqueue(modification);
    }

    public void AddDownListener(Action<KeyCode> listener)
    {
        ListenerModification modification = new ListenerModification();
        modification.ModificationType = ModificationType.ADD;
        modification.List = _downListeners;
        modification.Action = listener;
        _modifications.Enqueue(modification);
    }

    public void RemoveDownListener(Action<KeyCode> listener)
    {
        ListenerModification modification = new ListenerModification();
        modification.ModificationType = ModificationType.REMOVE;
        modification.List = _downListeners;
        modification.Action = listener;
        _modifications.Enqueue(modification);
    }

    public void AddUpListener(Action<KeyCode> listener)
    {
        ListenerModification modification = new ListenerModification();
        modification.ModificationType = ModificationType.ADD;
        modification.List = _upListeners;
        modification.Action = listener;
        _modifications.Enqueue(modification);
    }

    public void RemoveUpListener(Action<KeyCode> listener)
    {
        ListenerModification modification = new ListenerModification();
        modification.ModificationType = ModificationType.REMOVE;
        modification.List = _upListeners;
        modification.Action = listener;
        _modifications.Enqueue(modification);
    }

    /// <summary>
    /// GetKey creates the Key entry at once, which is allowed during a callback because Update
    /// loops over a copy of _keyListeners. Only the action is deferred, since Update loops over
    /// each Key's own action list directly.
    /// </summary>
    public void AddKeyListener(KeyCode keyCode, Action action)
    {
        KeyModification modification = new KeyModification();
        modification.ModificationType = ModificationType.ADD;
        modification.List = _keyListeners;
        modification.Key = GetKey(keyCode);
        modification.Action = action;
        _keyModifications.Enqueue(modification);
    }

    /// <summary>
    /// Even a removal creates a Key entry for a code that had none; the queued remove then finds no
    /// action and changes nothing.
    /// </summary>
    public void RemoveKeyListener(KeyCode keyCode, Action action)
    {
        KeyModification modification = new KeyModification();
        modification.ModificationType = ModificationType.REMOVE;
        modification.List = _keyListeners;
        modification.Key = GetKey(keyCode);
        modification.Action = action;
        _keyModifications.Enqueue(modification);
    }

    public void AddKeyDownListener(KeyCode keyCode, Action action)
    {
        KeyModification modification = new KeyModification();
        modification.ModificationType = ModificationType.ADD;
        modification.List = _keyDownListeners;
        modification.Key = GetKeyDown(keyCode);
        modification.Action = action;
        _keyModifications.Enqueue(modification);
    }

    public void RemoveKeyDownListener(KeyCode keyCode, Action action)
    {
        KeyModification modification = new KeyModification();
        modification.ModificationType = ModificationType.REMOVE;
        modification.List = _keyDownListeners;
        modification.Key = GetKeyDown(keyCode);
        modification.Action = action;
        _keyModifications.Enqueue(modification);
    }

    public void AddKeyUpListener(KeyCode keyCode, Action action)
    {
        KeyModification modification = new KeyModification();
        modification.ModificationType = ModificationType.ADD;
        modification.List = _keyUpListeners;
        modification.Key = GetKeyUp(keyCode);
        modification.Action = action;
        _keyModifications.Enqueue(modification);
    }

    public void RemoveKeyUpListener(KeyCode keyCode, Action action)
    {
        KeyModification modification = new KeyModification();
        modification.ModificationType = ModificationType.REMOVE;
        modification.List = _keyUpListeners;
        modification.Key = GetKeyUp(keyCode);
        modification.Action = action;
        _keyModifications.Enqueue(modification);
    }

    /// <summary>
    /// Unlike key listeners, this is not queued; Update loops over copies of the axis lists, so an
    /// axis callback may call it.
    /// </summary>
    public void AddAxisListener(string axisName, float value, AxisValueType type, Action<float> action)
    {
        // GetAxis creates the Axis if the name is new, so all listeners on one name share a single
        // Input.GetAxis read per frame.
        Axis axis = GetAxis(axisName);
        axis.Listeners.Add(new AxisListener(value, type, action));
    }

    public void RemoveAxisListener(string axisName, Action<float> action)
    {
        Axis axis = GetAxis(axisName);

        // Matches are collected first because removing from axis.Listeners while the foreach walks
        // it would throw. Every listener with this action is removed, whatever its value or type.
        List<AxisListener> toRemove = new List<AxisListener>();

        foreach (AxisListener listener in axis.Listeners)
        {
            if (listener.Action == action)
            {
                toRemove.Add(listener);
            }
        }

        foreach (AxisListener listener in toRemove)
        {
            axis.Listeners.Remove(listener);
        }
    }

    /// <summary>
    /// Mouse listeners are not queued either; Update loops over a copy of their list, so a mouse
    /// callback may add or remove one.
    /// </summary>
    public void AddMouseListener(Action<Vector2> listener)
    {
        _mouseListeners.Add(listener);
    }

    public void RemoveMouseListener(Action<Vector2> listener)
    {
        _mouseListeners.Remove(listener);
    }

    /// <summary>
    /// Searches by exact, case-sensitive name. On a miss it appends and returns a new empty Axis,
    /// so it never returns null.
    /// </summary>
    private Axis GetAxis(string name)
    {
        foreach(Axis listener in _axisListeners)
        {
            if (listener.Name.Equals(name))
            {
                return listener;
            }
        }

        Axis axis = new Axis(name);
        _axisListeners.Add(axis);

        return axis;
    }

    private Key GetKey(KeyCode keyCode)
    {
        return GetListener(_keyListeners, keyCode);
    }

    private Key GetKeyDown(KeyCode keyCode)
    {
        return GetListener(_keyDownListeners, keyCode);
    }

    private Key GetKeyUp(KeyCode keyCode)
    {
        return GetListener(_keyUpListeners, keyCode);
    }

    /// <summary>
    /// Returns the first Key in the list with this code or appends a new one, so a list filled only
    /// through here holds at most one entry per KeyCode.
    /// </summary>
    private Key GetListener(List<Key> list, KeyCode keyCode)
    {
        Key result = null;
        foreach(Key listener in list)
        {
            if (listener.KeyCode == keyCode)
            {
                result = listener;
                break;
            }
        }
        if (result != null)
        {
            return result;
        }
        result = new Key(keyCode);
        list.Add(result);
        return result;
    }

    protected void Awake()
    {
        Instance = this;
        // Instance is overwritten by each InputManager whose Awake runs, so it points at the
        // latest one.
        DontDestroyOnLoad(gameObject);

        _keyListeners = new List<Key>();

        _keyDownListeners = new List<Key>();

        _keyUpListeners = new List<Key>();

        _keyModifications = new Queue<KeyModification>();

        _axisListeners = new List<Axis>();

        _mouseListeners = new List<Action<Vector2>>();

        // Lists every KeyCode enum value once, so the any-key loops in Update need no reflection
        // each frame.
        _avaliableKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).ToList();

        _listeners = new List<Action<KeyCode>>();
        _downListeners = new List<Action<KeyCode>>();
        _upListeners = new List<Action<KeyCode>>();

        _modifications = new Queue<ListenerModification>();
    }

    /// <summary>
    /// Each frame runs in this order: per-key held, pressed and released callbacks; queued per-key
    /// changes; any-key callbacks; queued any-key changes; axis thresholds; mouse position.
    /// </summary>
    protected void Update()
    {
        // ToArray copies the outer list so a callback can create Key entries through the Add and
        // Remove methods. The inner action lists are not copied, which is why changes to them are
        // queued.
        foreach(Key keyListener in _keyListeners.ToArray())
        {
            if (!Input.GetKey(keyListener.KeyCode))
            {
                continue;
            }
            foreach(Action action in keyListener.Listeners)
            {
                action();
            }
        }

        foreach (Key downListener in _keyDownListeners.ToArray())
        {
            if (!Input.GetKeyDown(downListener.KeyCode))
            {
                continue;
            }
            foreach (Action action in downListener.Listeners)
            {
                action();
            }
        }

        foreach (Key upListener in _keyUpListeners.ToArray())
        {
            if (!Input.GetKeyUp(upListener.KeyCode))
            {
                continue;
            }
            foreach (Action action in upListener.Listeners)
            {
                action();
            }
        }

        // Applied only after all three per-key loops, so a change made in a callback takes effect
        // from the next frame.
        ManageKeyListeners();

        // This will allow us to only check each key once
        if (_listeners.Count > 0)
        {
            // Each listener is called once per key found; with two keys held and three listeners,
            // that gives six calls.
            foreach (KeyCode keyCode in _avaliableKeys)
            {
                if (Input.GetKey(keyCode))
                {
                    foreach (Action<KeyCode> listener in _listeners)
                    {
                        listener(keyCode);
                    }
                }
            }
        }

        if (_downListeners.Count > 0)
        {
            foreach (KeyCode keyCode in _avaliableKeys)
            {
                if (Input.GetKeyDown(keyCode))
                {
                    foreach (Action<KeyCode> listener in _downListeners)
                    {
                        listener(keyCode);
                    }
                }
            }
        }

        if (_upListeners.Count > 0)
        {
            foreach (KeyCode keyCode in _avaliableKeys)
            {
                if (Input.GetKeyUp(keyCode))
                {
                    foreach (Action<KeyCode> listener in _upListeners)
                    {
                        listener(keyCode);
                    }
                }
            }
        }

        // Applied only after the any-key loops, because they loop over _listeners, _downListeners
        // and _upListeners directly.
        ManageListeners();

        foreach (Axis axisListener in _axisListeners.ToArray())
        {
            // Read once per axis per frame and shared by all of that axis's listeners.
            float value = Input.GetAxis(axisListener.Name);
            foreach(AxisListener listener in axisListener.Listeners.ToArray())
            {
                switch (listener.AxisValueType)
                {
                    // Both comparisons are strict: with a threshold of 0.5, a reading of 0.5 calls
                    // neither an OverValue nor a BelowValue listener, while 0.6 calls the
                    // OverValue one with 0.6. Any other AxisValueType matches no case.
                    case AxisValueType.OverValue:
                        if (value > listener.Value)
                        {
                            listener.Action(value);
                        }
                        break;

                    case AxisValueType.BelowValue:
                        if (value < listener.Value)
                        {
                            listener.Action(value);
                        }
                        break;
                }

            }
        }

        // Called every frame whether or not the mouse moved. Input.mousePosition is a Vector3, and
        // its implicit conversion to Vector2 drops z.
        foreach (Action<Vector2> listener in _mouseListeners.ToArray())
        {
            listener(Input.mousePosition);
        }
    }

    /// <summary>
    /// Drains the queue in arrival order and touches only the Key each request captured when it was
    /// made.
    /// </summary>
    private void ManageKeyListeners()
    {
        while (_keyModifications.Count > 0)
        {
            KeyModification modification = _keyModifications.Dequeue();
            if (modification.ModificationType == ModificationType.ADD)
            {
                modification.Key.Listeners.Add(modification.Action);
            } else
            {
                modification.Key.Listeners.Remove(modification.Action);
            }
        }
    }

    private void ManageListeners()
    {
        while (_modifications.Count > 0)
        {
            ListenerModification modification = _modifications.Dequeue();
            if (modification.ModificationType == ModificationType.ADD)
            {
                modification.List.Add(modification.Action);
            } else
            {
                modification.List.Remove(modification.Action);
            }
        }
    }

}

/// <summary>
/// A deferred change to one Key's action list, applied by ManageKeyListeners.
/// </summary>
public class KeyModification
{
    public ModificationType ModificationType;
    public List<Key> List;
    public Key Key;
    public Action Action;
}

/// <summary>
/// A deferred change to one of the any-key listener lists, applied by ManageListeners to the list
/// it names.
/// </summary>
public class ListenerModification
{
    public ModificationType ModificationType;
    public List<Action<KeyCode>> List;
    public Action<KeyCode> Action;
}

/// <summary>
/// Pairs a KeyCode with the actions called when that key is in the state of the list holding this
/// entry; the same code can have separate entries in the held, pressed and released lists.
/// </summary>
[System.Serializable]
public class Key
{
    public KeyCode KeyCode;
    public List<Action> Listeners;

    public Key(KeyCode keyCode)
    {
        KeyCode = keyCode;
        Listeners = new List<Action>();
    }
}

/// <summary>
/// A threshold, a comparison kind, and the callback that receives the axis reading when the
/// comparison holds.
/// </summary>
[System.Serializable]
public class AxisListener
{
    public float Value;
    public AxisValueType AxisValueType;
    public Action<float> Action;

    public AxisListener(float value, AxisValueType type, Action<float> action)
    {
        Value = value;
        Action = action;
        AxisValueType = type;
    }
}

[System.Serializable]
public class Axis
{
    public string Name;
    public List<AxisListener> Listeners;

    public Axis(string name)
    {
        Name = name;
        Listeners = new List<AxisListener>();
    }
}
