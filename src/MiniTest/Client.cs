/*
 * Unity game client that talks to the server over a WebSocket and mirrors the server's world into
 * the scene. The GUI picks a server, creates the socket and sends Login, falling back to Register;
 * on success OnLoggedIn stores the player stats and places the player. Server-pushed commands add,
 * replace or remove block objects in positionToBlock and other players' objects in entities. Arrow
 * keys, or mouse presses routed through the block components, call Move, which either sends a dig
 * or moves the player one tile and waits for the server to confirm. Update drains the Dispatcher
 * every frame so queued socket callbacks run on the main thread.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Mail;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

using LitJson;
using ServerCommands;
using ClientCommands;
using JsonRPC;


namespace MiniTest
{
    public class Client : MonoBehaviour
    {
        /// <summary>
        /// isLoggingIn shows the loading label while a login or register request is in flight;
        /// mustRegisterUser shows the register buttons after a failure.
        /// </summary>
        bool isLoggedIn;
        bool isLoggingIn;
        bool mustRegisterUser;
        PlayerStatsData playerStats;
        WebSocketSharp.WebSocket socket;

        CommandHandler commandHandler;

        public GameObject[] BlockPrefabs;
        public GameObject[] WalkablePrefabs;
        public GameObject MarkerPrefab;

        public GameObject PlayerPosition;
        public GameObject PlayersPrefab;
        string userName = "Player01";
        string password = string.Empty;
        /// <summary>
        /// Last tile position confirmed by the server; Move steps from it and CanDig measures from
        /// it.
        /// </summary>
        int lastXPosition;
        int lastYPosition;

        public string LocalServerUrl = "ws://127.0.0.1";
        public string TestServerUrl = "ws://203.0.113.10";

        public float MoveSpeed = 5;
        public float CameraHeight = 7;

        /// <summary>
        /// True while a Move request is in flight; it blocks further moves until the reply arrives.
        /// </summary>
        bool isMoving;

        /// <summary>
        /// Block objects keyed by tile position (x, 0, y); whole-number coordinates keep key
        /// lookups exact.
        /// </summary>
        Dictionary<Vector3, GameObject> positionToBlock = new Dictionary<Vector3, GameObject>();
        /// <summary>
        /// Other players' objects keyed by entity id; the local player never goes in here.
        /// </summary>
        Dictionary<int, GameObject> entities = new Dictionary<int, GameObject>();

        /// <summary>
        /// Random camera offsets written by ShakeScreen and added in UpdateCamera.
        /// </summary>
        float shakeX;
        float shakeY;
        float shakeZ;

        void Awake()
        {
        }

        void OnDestroy()
        {
            Disconnect();

            if (socket != null)
                socket.Close();
        }

        void CreateSocket(string address)
        {
            // Any earlier socket is closed so that only one connection is live per login attempt.
            if (socket != null)
                socket.Close();
            socket = new WebSocketSharp.WebSocket(string.Format(address));
            socket.OnClose += socket_OnClose;
            socket.OnError += socket_OnError;

            // Handlers are mapped before Connect so that messages pushed right after connecting
            // already have a receiver.
            commandHandler = new CommandHandler(socket);
            commandHandler["blocks"] = new Blocks(OnBlocksReceived);
            commandHandler["blockUpdate"] = new BlockUpdate(OnBlockUpdateReceived);
            commandHandler["entitiesAdded"] = new EntitiesAdded(OnEntitiesAdded);
            commandHandler["entitiesRemoved"] = new EntitiesRemoved(OnEntitiesRemoved);
            commandHandler["entitiesUpdated"] = new EntitiesUpdated(OnEntitiesUpdated);
            commandHandler["event"] = new ServerCommands.Event(OnEvent);

            socket.Connect();
        }

        void OnEvent(BaseEvent eventData)
        {
            switch (eventData.Type)
            {
                case ServerCommands.EventType.Dig:
                    OnDigEvent(eventData as DigEvent);
                    break;
            }
        }

        void OnDigEvent(DigEvent digEvent)
        {
            // The local player's own dig already placed a marker in Dig, so only other players'
            // digs are drawn here.
            if (digEvent.DiggerId == playerStats.id)
                return;

            Vector3 position = new Vector3(digEvent.Block.x, 0, digEvent.Block.y);
            // Rotated 270 degrees about x and lifted half a unit so the marker sits on the tile.
            Instantiate(MarkerPrefab, position + Vector3.up * 0.5f, Quaternion.Euler(270.0f, 0, 0));
        }

        void OnEntitiesAdded(JsonData entities)
        {
            for (int i = 0; i != entities.Count; ++i)
            {
                var entity = entities[i];
                int id = (int)entity["id"];
                // The local player is shown by PlayerPosition, not by a spawned object.
                if (playerStats != null && id == playerStats.id)
                    continue;

                int
                    x = (int)entity["x"],
                    y = (int)entity["y"];
                var go = (GameObject)Instantiate(PlayersPrefab, new Vector3(x, 0, y), Quaternion.identity);
                // Dictionary.Add throws when the id is already present.
                this.entities.Add(id, go);
            }
        }

        void OnEntitiesRemoved(JsonData entities)
        {
            for (int i = 0; i != entities.Count; ++i)
            {
                var entity = entities[i];
                int id = (int)entity["id"];

                GameObject go;
                if (!this.entities.TryGetValue(id, out go))
                    continue;

                this.entities.Remove(id);
                Destroy(go);
            }
        }

        void OnEntitiesUpdated(JsonData entities)
        {
            for (int i = 0; i != entities.Count; ++i)
            {
                var entity = entities[i];
                int id = (int)entity["id"];
                
                // For the local player only money is taken; other entities are only moved.
                if (id == playerStats.id)
                {
                    entity.TryGetValue("money", ref playerStats.money);
                }
                else
                {
                    GameObject go;
                    if (!this.entities.TryGetValue(id, out go))
                        continue;

                    // An update carrying only one coordinate leaves the entity's target unchanged.
                    if (entity.HasKey("x") && entity.HasKey("y"))
                    {
                        int
                            x = (int)entity["x"],
                            y = (int)entity["y"];
                        MoveToPosition moveTo = go.GetComponent<MoveToPosition>();
                        moveTo.Target = new Vector3(x, 0, y);
                    }
                }
            }
        }
        
        void socket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            Disconnect();
        }

        void socket_OnClose(object sender, WebSocketSharp.CloseEventArgs e)
        {
            Disconnect();
        }

        void Disconnect()
        {
            // Socket close and error callbacks can arrive off the main thread, and Unity objects
            // may only be destroyed on it, so the teardown goes through Dispatcher.
            Dispatcher.Dispatch(() =>
            {
                mustRegisterUser = false;
                isLoggedIn = false;
                isLoggingIn = false;
                isMoving = false;
                foreach (var pair in positionToBlock)
                    Destroy(pair.Value);

                positionToBlock.Clear();
                foreach (var pair in entities)
                    Destroy(pair.Value);

                entities.Clear();
            });
        }

        void OnBlockUpdateReceived(BlockData block)
        {
            SetBlock(block);
        }

        void OnBlocksReceived(BlocksData blocks)
        {
            // Removals run before additions, so a cell listed in both ends up holding the added
            // block.
            if (blocks.removed != null)
            {
                foreach (var rect in blocks.removed)
                {
                    // Each removed rectangle is expanded to its cells; x 2, y 5, width 2, height 1
                    // removes (2,5) and (3,5).
                    for (int x = 0; x < rect.width; x++)
                    {
                        for (int y = 0; y < rect.height; y++)
                        {
                            RemoveBlock(rect.x + x, rect.y + y);
                        }
                    }
                }
            }

            if (blocks.added != null)
            {
                foreach (var block in blocks.added)
                {
                    SetBlock(block);
                }
            }
        }

        void RemoveBlock(int x, int y)
        {
            Vector3 position = new Vector3(x, 0, y);
            GameObject go;
            if (positionToBlock.TryGetValue(position, out go))
            {
                positionToBlock.Remove(position);
                Destroy(go);
            }
        }

        void SetBlock(BlockData block)
        {
            // The block's x and y map to the scene's x and z axes.
            Vector3 position = new Vector3(block.x, 0, block.y);
            GameObject go;
            // The old object at this cell is destroyed before the new one is placed, so an update
            // replaces the block.
            if (positionToBlock.TryGetValue(position, out go))
                Destroy(go);

            if (block.isWalkable)
            {
                // block.type indexes the prefab arrays, and the prefab's own position is added as
                // an offset, so a prefab can sit above or below the tile.
                go = (GameObject)Instantiate(WalkablePrefabs[(int)block.type], position + WalkablePrefabs[(int)block.type].transform.position, Quaternion.identity);
                go.AddComponent<MoveableBlock>().Client = this;
            }
            else
            {
                go = (GameObject)Instantiate(BlockPrefabs[(int)block.type], position + BlockPrefabs[(int)block.type].transform.position, Quaternion.identity);
                go.AddComponent<DiggableBlock>().Client = this;
            }
            // The name follows the tile, e.g. "4:-2" for x 4 and y -2.
            go.name = block.x + ":" + block.y;
            positionToBlock[position] = go;
        }


        void OnPlayerStatsReceived(PlayerStatsData data)
        {
            if (data.id == playerStats.id)
                playerStats = data;
        }

        void Update()
        {
            // Queued callbacks run before input, so a disconnect processed this frame already
            // blocks movement.
            Dispatcher.Do();
            if (Input.GetKey(KeyCode.LeftArrow)) Move(-1, 0, true);
            if (Input.GetKey(KeyCode.RightArrow)) Move(1, 0, true);
            if (Input.GetKey(KeyCode.UpArrow)) Move(0, 1, true);
            if (Input.GetKey(KeyCode.DownArrow)) Move(0, -1, true);

            UpdateCamera();
        }

        public void Move(int x, int y, bool delta)
        {
            var moveTo = PlayerPosition.GetComponent<MoveToPosition>();
            // A move is refused while the avatar is still gliding, while a request is pending, or
            // before login.
            if (moveTo.IsMoving || isMoving || !isLoggedIn)
                return;
            
            // An absolute target becomes one step along its longer axis: from (2,3) toward (5,4)
            // the offset is (3,1), giving step (1,0); on a tie, such as offset (1,1), the step
            // goes along y.
            if (!delta)
            {
                x -= lastXPosition;
                y -= lastYPosition;

                if (Mathf.Abs(x) > Mathf.Abs(y))
                {
                    x = (int)Mathf.Sign(x);
                    y = 0;
                }
                else
                {
                    y = (int)Mathf.Sign(y);
                    x = 0;
                }
            }

            // No diagonal movement
            int
                xPos = lastXPosition + x,
                yPos = lastYPosition + y;

            Vector3 position = new Vector3(xPos, 0, yPos);
            GameObject go;
            // A diggable block at the target stops the move; a dig is sent only on the frame a key
            // goes down, so holding an arrow does not repeat it.
            if (positionToBlock.TryGetValue(position, out go) && go.GetComponent<DiggableBlock>())
            {
                // Start dig
                if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow))
                    Dig(xPos, yPos);
                return;
            }

            // The avatar starts moving before the server answers, and lastX/lastY change only once
            // it does.
            moveTo.Target = position;
            isMoving = true;

            ClientCommands.Move move = new ClientCommands.Move(xPos, yPos);
            move.OnResult += (result) =>
            {
                lastXPosition = xPos;
                lastYPosition = yPos;
                isMoving = false;
            };
            move.OnError += (error) =>
            {
                // On rejection the avatar snaps back to the last confirmed tile, both its position
                // and its target.
                moveTo.transform.position = moveTo.Target = new Vector3(lastXPosition, 0, lastYPosition);
                Debug.Log(error.code.ToString());
                isMoving = false;
            };
            move.Send(socket);
        }

        void OnGUI()
        {
            // The login form appears only while neither logged in nor logging in, and the stats
            // label replaces it after login.
            if (isLoggingIn)
                GUILayout.Label("Loading..");
            else if (!isLoggedIn)
            {
                GUILayout.BeginHorizontal(GUILayout.Width(500));
                GUILayout.Label("Username:");
                userName = GUILayout.TextField(userName);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label("Password:");
                password = GUILayout.TextField(password);
                GUILayout.EndHorizontal();

                if (GUILayout.Button("Login to Localhost"))
                {
                    CreateSocket(LocalServerUrl);
                    Login();
                }

                if (GUILayout.Button("Login to Testserver"))
                {
                    CreateSocket(TestServerUrl);
                    Login();
                }

                if (mustRegisterUser)
                {
                    if (GUILayout.Button("Register to Localserver"))
                    {
                        CreateSocket(LocalServerUrl);
                        Register();
                    }

                    if (GUILayout.Button("Register to Testserver"))
                    {
                        CreateSocket(TestServerUrl);
                        Register();

                    }
                }
            }
            else
            {
                GUILayout.Label(string.Format("{0} - Money: {1}", playerStats.name, playerStats.money));
            }
        }

        void Register()
        {
            isLoggingIn = true;

            // The user name is also sent as the display name.
            var register = new ClientCommands.Register(userName, password, userName);
            register.OnError += (error) =>
            {
                Debug.Log(error.code + ": " + error.message);
                isLoggingIn = false;
                mustRegisterUser = true;
            };
            // A successful registration goes straight on to Login on the same socket.
            register.OnResult += (result) => { Login(); };
            register.Send(socket);
        }

        void Login()
        {
            isLoggingIn = true;

            var login = new ClientCommands.Login(userName, password);
            login.OnError += (error) =>
            {
                Debug.Log(error.code + ": " + error.message);
                isLoggingIn = false;
                // Any login error offers the register buttons, not only an unknown user.
                mustRegisterUser = true;
            };
            login.OnResult += OnLoggedIn;
            login.Send(socket);
        }

        void OnLoggedIn(PlayerStatsData data)
        {
            playerStats = data;
            UpdateCamera();

            // Position and MoveToPosition target are both set, so the avatar appears at the server
            // position at once instead of gliding there.
            PlayerPosition.transform.position = new Vector3(data.x, 0, data.y);
            var mt = PlayerPosition.GetComponent<MoveToPosition>();
            mt.Target = new Vector3(data.x, 0, data.y);

            // The server coordinates are cast to int, truncating any fraction, to give the first
            // confirmed tile.
            lastXPosition = (int)data.x;
            lastYPosition = (int)data.y;
            isLoggedIn = true;
            isLoggingIn = false;
        }

        public bool CanDig(int x, int y)
        {
            int
                xPos = lastXPosition,
                yPos = lastYPosition,
                diffX = Mathf.Abs(xPos - x),
                diffY = Mathf.Abs(yPos - y);

            // Any of the eight neighbouring tiles is in reach, diagonals included: from (3,3),
            // (4,4) gives differences 1 and 1 and passes, while (3,3) itself gives 0 and fails.
            if (diffX > 1 || diffY > 1 || (diffX + diffY == 0))
                return false;

            return true;
        }

        public bool Dig(int x, int y)
        {
            // Unlike CanDig, the range here is measured from the avatar's rounded on-screen
            // position, which can be mid-step.
            int
                xPos = Mathf.RoundToInt(PlayerPosition.transform.position.x),
                yPos = Mathf.RoundToInt(PlayerPosition.transform.position.z),
                diffX = Mathf.Abs(xPos - x),
                diffY = Mathf.Abs(yPos - y);

            if (diffX > 1 || diffY > 1 || (diffX + diffY == 0))
                return false;

            Vector3 pos = new Vector3(x, 0, y);
            var dig = new ClientCommands.Dig(x, y);
            // The request has no result or error handlers, so the shake and marker below appear
            // whatever the server decides.
            dig.Send(socket);
            StartCoroutine(ShakeScreen());
            Instantiate(MarkerPrefab, pos + Vector3.up * 0.5f, Quaternion.Euler(270.0f, 0, 0));
            return true;
        }

        IEnumerator ShakeScreen()
        {
            // The shake lasts about 0.3 seconds, split into random slices between 0.01 and 0.1
            // seconds.
            float time = 0.3f;
            while (time > 0.01f)
            {
                // Amplitude falls linearly with the time left: 0.075 at the start, 0.0375 with
                // 0.15 seconds left.
                float shake = 0.075f * time / 0.3f;
                float duration = UnityEngine.Random.Range(0.01f, Mathf.Min(0.1f, time));
                time -= duration;

                shakeX = UnityEngine.Random.Range(-shake, shake);
                shakeY = UnityEngine.Random.Range(-shake, shake);
                shakeZ = UnityEngine.Random.Range(-shake, shake);
                UpdateCamera();
                yield return new WaitForSeconds(duration);
            }

            // The offsets are reset so the camera returns to its resting place.
            shakeX = shakeY = shakeZ = 0;
            UpdateCamera();
        }

        void UpdateCamera()
        {
            // The camera keeps its rotation and is moved back along its own forward axis by
            // CameraHeight from the shaken player position, so it stays aimed at the player.
            Camera.main.transform.position = new Vector3(
                PlayerPosition.transform.position.x + shakeX,
                PlayerPosition.transform.position.y + shakeY,
                PlayerPosition.transform.position.z + shakeZ) - Camera.main.transform.forward * CameraHeight;
        }
    }
}
