/*
 * Tests the engine-side scripts one at a time in a FrameTest scene. Work handed to the Dispatcher
 * from another thread is run by the frame loop, and EventManager listeners are called by event
 * name. DataManager element files are written and read back with language suffixes, and
 * MoveToPosition is followed frame by frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using UnityEngine;
using Xunit;

public class EngineScriptTests : FrameTest
{
    [Fact]
    public void DispatchedWorkRunsOnTheFrameLoopThreadAndAFailureIsLogged()
    {
        // The test relies on this component to run the Dispatcher's queue during a frame.
        Scene.Add<Networking>();
        int ranOn = -1;
        Thread socketThread = new Thread(() =>
        {
            Dispatcher.Dispatch(() => { throw new InvalidOperationException("failing item"); });
            Dispatcher.Dispatch(() => ranOn = Environment.CurrentManagedThreadId);
        });
        socketThread.Start();
        socketThread.Join();
        // Dispatching only queues the work; nothing ran on the socket thread.
        Assert.Equal(-1, ranOn);

        string log = Scene.Output(() => FrameLoop.Frame());

        Assert.Equal(Environment.CurrentManagedThreadId, ranOn);
        // The first item threw, yet the second one still ran, and the exception's message went to
        // the log.
        Assert.Contains("failing item", log);
    }

    [Fact]
    public void EventListenersGetSenderAndParameterUntilUnregistered()
    {
        EventManager events = Scene.Add<EventManager>();
        List<object> calls = new List<object>();
        Action<object, object> listener = (sender, param) => calls.Add(Tuple.Create(sender, param));
        Action<object, object> once = null;
        // Unregisters itself while it is being called.
        once = (sender, param) => { calls.Add("once"); events.UnregisterEventListener("opened", once); };

        events.CallEvent("opened", this, 1);
        events.RegisterEventListener("opened", once);
        events.RegisterEventListener("opened", listener);
        events.CallEvent("opened", this, 2);
        events.UnregisterEventListener("opened", listener);
        events.CallEvent("opened", this, 3);

        // The call with 1 comes before any registration and reaches no one; the call with 2
        // reaches once and then listener; by the call with 3 both are unregistered.
        Assert.Equal(new object[] { "once", Tuple.Create((object)this, (object)2) }, calls);
    }

    [Theory]
    [InlineData(DataDirectory.DataPath)]
    [InlineData(DataDirectory.PersistentDataPath)]
    public void TextElementsAreCreatedFoundAndLoadedPerLanguage(DataDirectory parent)
    {
        // ParentDirectory picks the base folder, and SubDirectory, with its leading slash, is
        // appended to it.
        DataManager data = Scene.Add<DataManager>(d => { d.ParentDirectory = parent; d.SubDirectory = "/TestData"; });
        // The language goes into the name, so the element is saved as menu.en.data and looked up
        // later as menu with en.
        TextDataElement menu = data.CreateElement<TextDataElement>("menu.en");
        menu.Strings = new Dictionary<string, string> { { "start", "Start game" } };
        menu.Save();

        string folder = parent == DataDirectory.DataPath ? Application.dataPath : Application.persistentDataPath;
        Assert.True(File.Exists(folder + "/TestData/menu.en.data"));
        Assert.True(data.ElementExists("menu", "en"));
        Assert.False(data.ElementExists("menu", "de"));
        Assert.Equal("Start game", data.LoadElement<TextDataElement>("menu", "en").Strings["start"]);
    }

    [Serializable]
    public class Payload
    {
    }

    [Fact]
    public void ADataFileHoldingAForeignTypeIsRefused()
    {
        DataManager data = Scene.Add<DataManager>(d => d.SubDirectory = "/TestData");
        // Writes a file that holds a plain serialized object rather than a data element.
        using (FileStream file = File.Create(Application.dataPath + "/TestData/foreign.data"))
            new BinaryFormatter().Serialize(file, new Payload());

        Assert.True(data.ElementExists("foreign"));
        // The file exists, yet loading it is refused with a SerializationException.
        Assert.Throws<SerializationException>(() => data.LoadElement("foreign"));
    }

    [Fact]
    public void MoveToPositionMovesAtItsSpeedAndStopsOnTheTarget()
    {
        MoveToPosition mover = new GameObject("Mover").AddComponent<MoveToPosition>();
        // The first frame wakes and starts the component before the target is set.
        FrameLoop.Frame();
        mover.Target = new Vector3(0.5f, 0, 0);

        FrameLoop.Frame();
        // After one frame it has covered MoveSpeed times deltaTime along x.
        Assert.Equal(mover.MoveSpeed * Time.deltaTime, mover.transform.position.x, 4);
        Assert.True(mover.IsMoving);

        for (int i = 0; i < 10; i++)
            FrameLoop.Frame();
        // Ten more frames reach the target and land exactly on it, with no overshoot.
        Assert.Equal(new Vector3(0.5f, 0, 0), mover.transform.position);
        Assert.False(mover.IsMoving);
    }
}
