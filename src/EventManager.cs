/*
 * Named event bus: listeners taking (sender, param) are kept in lists keyed by event name, and
 * CallEvent invokes them in the order they were registered. An unknown name is ignored by both
 * CallEvent and UnregisterEventListener.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EventManager : MonoBehaviour
{
    public static EventManager Instance;
    private Dictionary<string, List<Action<object, object>>> _events;

    protected void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);

        _events = new Dictionary<string, List<Action<object, object>>>();
    }

    public void RegisterEventListener(string eventName, Action<object, object> listener)
    {
        if (!_events.ContainsKey(eventName))
        {
            _events.Add(eventName, new List<Action<object, object>>());
        }

        // Duplicates are not checked, so a listener registered twice runs twice, and Remove drops
        // only one of its entries.
        _events[eventName].Add(listener);
    }

    public void UnregisterEventListener(string eventName, Action<object, object> listener)
    {
        if (!_events.ContainsKey(eventName))
        {
            return;
        }

        _events[eventName].Remove(listener);
    }

    public void CallEvent(string eventName, object sender, object param)
    {
        if (!_events.ContainsKey(eventName))
        {
            return;
        }

        // Iterating over a copy lets a listener register or unregister listeners during the call
        // without breaking the loop.
        foreach (Action<object, object> listener in _events[eventName].ToArray())
        {
            listener(sender, param);
        }
    }
}
