/*
 * Serializable enum with exactly two cases, OverValue and BelowValue.
 */
using UnityEngine;

[System.Serializable]
public enum AxisValueType 
{
	OverValue,
	BelowValue
}
