/*
 * Runs actions on the thread that last called Do. A call made on that thread runs at once; calls
 * from other threads are queued under syncRoot, then run in order at the next Do, and each one's
 * exception is logged so that later actions still run. Until Do has run once, mainThread is null
 * and every action is queued.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;

public class Dispatcher
{
    static object syncRoot = new object();
    static List<Action> items = new List<Action>();
    static Thread mainThread;
    public static void Dispatch(Action task)
    {
        if (Thread.CurrentThread == mainThread)
            task();
        else
        {
            lock (syncRoot)
            {
                items.Add(task);
            }
        }
    }

    public static void Do()
    {
        mainThread = Thread.CurrentThread;
        lock (syncRoot)
        {
            foreach (var item in items.ToArray())
            {
                try
                {
                    item();
                }
                catch (Exception exc)
                {
                    Debug.LogException(exc);
                }
            }
            items.Clear();
        }
    }
}
