/*
 * Input component that Client.SetBlock adds to each walkable block: while the pointer is over it
 * and the left button is held, it asks Client.Move for one step toward this tile every frame.
 * Client.Move ignores the repeats while a step is in flight.
 */
using UnityEngine;

using ClientCommands;

namespace MiniTest
{
    public class MoveableBlock : MonoBehaviour
    {
        public Client Client;
        bool isOver;
        Collider collider;

        void Awake()
        {
            collider = GetComponent<Collider>();
        }

        void OnMouseEnter()
        {
            isOver = true;
        }

        void OnMouseOver()
        {
            isOver = true;
        }

        void OnMouseExit()
        {
            isOver = false;
        }

        void Update()
        {
            if (!isOver)
                return;

            RaycastHit hit;
            if (!Input.GetMouseButton(0) || !collider.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, float.MaxValue))
                return;

            // Casting to int truncates the position, so the prefab's offset must not move the
            // block off its tile.
            this.Client.Move((int)transform.position.x, (int)transform.position.z, false);
        }
    }
}
