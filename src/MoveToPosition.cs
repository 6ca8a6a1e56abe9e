/*
 * Slides the object toward Target at MoveSpeed units per second each frame; IsMoving stays true
 * until it reaches Target.
 */
using UnityEngine;
using MiniTest;

public class MoveToPosition : MonoBehaviour
{
    public Vector3 Target;
    public float MoveSpeed = 5;

	void Start()
    {
        Target = transform.position;
    }

    public bool IsMoving
    {
        get { return Target != transform.position; }
    }
	void Update()
    {
        float velocity = MoveSpeed * Time.deltaTime;
        transform.position = Vector3.MoveTowards(transform.position, Target, velocity);
	}
}
