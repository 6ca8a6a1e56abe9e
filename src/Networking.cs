/*
 * Keeps one WebSocket connection at a time and reports its open, close and error events. Socket
 * events are handed to Dispatcher.Dispatch, and Update calls Dispatcher.Do each frame, so this
 * component must keep updating. Each open builds a new CommandHandler around the socket and passes
 * it to OnConnected.
 */
using LitJson;
using System;
using UnityEngine;
using ServerCommands;
using JsonRPC;
using WebSocketSharp;

public class Networking : MonoBehaviour
{
    public static Networking Instance { get; private set; }
    public string WebSocketUrl = "ws://127.0.0.1";

    public Action<CommandHandler> OnConnected;
    public Action OnDisconnected;

    private WebSocket socket;
    private CommandHandler commandHandler;

    protected void Awake() {
        Instance = this;
    }

    /// <summary>
    /// Any earlier socket is closed first, without raising OnDisconnected, so only one connection is
    /// live. Connect blocks until the handshake ends.
    /// </summary>
    public void Connect() {
        if(socket != null) {
            socket.OnClose -= socket_OnClose;
            socket.OnError -= socket_OnError;
            socket.Close();
            socket = null;
        }

        socket = new WebSocket(WebSocketUrl);
        socket.OnClose += socket_OnClose;
        socket.OnError += socket_OnError;
        socket.OnOpen += socket_OnOpen;

        socket.Connect();
    }

    /// <summary>
    /// The close handler stays attached here, so closing the socket can still raise OnDisconnected.
    /// </summary>
    public void Disconnect() {
        if(socket != null) {
            socket.Close();
            socket = null;
        }
    }

    void CreateCommandHandler()
    {
        commandHandler = new CommandHandler(socket);
    }

    /// <summary>
    /// Message handling in JsonRPC.Request also goes through Dispatcher.Dispatch.
    /// </summary>
    protected void Update ()
    {
        Dispatcher.Do();
    }

    protected void OnDestroy ()
    {
        if(socket != null) {
            socket.Close();
            socket = null;
        }
    }

    void socket_OnError (object sender, WebSocketSharp.ErrorEventArgs e)
    {
        Dispatcher.Dispatch(() => {
            // Disconnect or Connect may have dropped or replaced this socket first.
            if(socket == sender) {
                socket.Close();
                socket = null;
            }
        });
    }

    void socket_OnClose (object sender, EventArgs e)
    {
        Dispatcher.Dispatch(() => {
            if(OnDisconnected != null) {
                OnDisconnected();
            }
        });
    }

    void socket_OnOpen (object sender, EventArgs e)
    {
        Dispatcher.Dispatch(() => {
            // A new CommandHandler is built on every open, so OnConnected receives one bound to
            // the socket that just opened.
            CreateCommandHandler();
            if(OnConnected != null) {
                OnConnected (commandHandler);
            }
        });
    }
}
