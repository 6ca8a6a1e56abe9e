/*
 * Tests how InputManager calls its listeners for held, pressed and released keys, for axes passing
 * a threshold and for the pointer. Input comes from the lines given to FrameLoop.Frame: key, axis
 * and mouse. xUnit makes a new instance for each test, so every test starts with a fresh
 * InputManager and an empty call list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class InputManagerTests : FrameTest
{
    InputManager input = Scene.Add<InputManager>();
    List<string> calls = new List<string>();

    [Fact]
    public void KeyListenersAreCalledForTheirKeyOnly()
    {
        input.AddKeyListener(KeyCode.LeftArrow, () => { calls.Add("held"); input.AddKeyListener(KeyCode.DownArrow, () => calls.Add("DownArrow")); });
        input.AddKeyDownListener(KeyCode.LeftArrow, () => calls.Add("down"));
        input.AddKeyUpListener(KeyCode.LeftArrow, () => calls.Add("up"));
        input.AddKeyListener(KeyCode.RightArrow, () => calls.Add("right"));
        input.AddListener(key => calls.Add("any held " + key));
        input.AddDownListener(key => calls.Add("any down " + key));
        input.AddUpListener(key => calls.Add("any up " + key));
        // An empty frame first, since listeners added take effect only from the next frame.
        FrameLoop.Frame();

        FrameLoop.Frame("key LeftArrow");
        // In one frame the key's own held and down listeners run first, then those for any key.
        Assert.Equal(new[] { "held", "down", "any held LeftArrow", "any down LeftArrow" }, calls);
        calls.Clear();
        // With no key line this frame the key counts as released, which calls the up listeners.
        FrameLoop.Frame();
        Assert.Equal(new[] { "up", "any up LeftArrow" }, calls);
    }

    [Fact]
    public void AddsAndRemovesTakeEffectFromTheNextFrame()
    {
        Action keyListener = () => calls.Add("key");
        Action<KeyCode> anyListener = key => calls.Add("any");
        input.AddKeyListener(KeyCode.UpArrow, keyListener);
        input.AddListener(anyListener);
        FrameLoop.Frame("key UpArrow");
        // The listeners were added in this frame and aren't called yet.
        Assert.Empty(calls);
        FrameLoop.Frame("key UpArrow");
        Assert.Equal(new[] { "key", "any" }, calls);

        input.RemoveKeyListener(KeyCode.UpArrow, keyListener);
        input.RemoveListener(anyListener);
        FrameLoop.Frame("key UpArrow");
        FrameLoop.Frame("key UpArrow");
        // The removals also wait one frame, so the first of these two frames still calls both
        // listeners.
        Assert.Equal(new[] { "key", "any", "key", "any" }, calls);
    }

    [Fact]
    public void AxisListenersFireOverAndBelowTheirThresholdAndMayMoveThemselvesWhileCalled()
    {
        Action<float> once = null;
        once = value =>
        {
            calls.Add("once " + value);
            input.RemoveAxisListener("Horizontal", once);
            input.AddAxisListener("Vertical", 0.5f, AxisValueType.OverValue, once);
        };
        input.AddAxisListener("Horizontal", 0.5f, AxisValueType.OverValue, once);
        input.AddAxisListener("Horizontal", 0.5f, AxisValueType.OverValue, value => calls.Add("over " + value));
        input.AddAxisListener("Horizontal", 0.5f, AxisValueType.BelowValue, value => calls.Add("below " + value));
        input.AddMouseListener(position => calls.Add("mouse"));

        // Frame one, at 0.25, calls only the below listener; frame two, at 0.75, calls once, which
        // moves itself to Vertical, and then over; frame three calls only over. Vertical is never
        // set, so once isn't called again. The mouse listener runs every frame.
        FrameLoop.Frame("axis Horizontal 0.25");
        FrameLoop.Frame("axis Horizontal 0.75");
        FrameLoop.Frame("axis Horizontal 0.75");

        Assert.Equal(new[] { "below 0.25", "mouse", "once 0.75", "over 0.75", "mouse", "over 0.75", "mouse" }, calls);
    }

    [Fact]
    public void MouseListenersGetThePointerEachFrameAndMayRemoveThemselves()
    {
        Action<Vector2> once = null;
        once = position => { calls.Add("once"); input.RemoveMouseListener(once); };
        input.AddMouseListener(once);
        input.AddMouseListener(position => calls.Add(position.x + "," + position.y));
        FrameLoop.Frame("mouse 10 20");
        // This frame has no mouse line, yet the pointer is still at 10,20; once removed itself
        // after its first call.
        FrameLoop.Frame();
        Assert.Equal(new[] { "once", "10,20", "10,20" }, calls);
    }
}
