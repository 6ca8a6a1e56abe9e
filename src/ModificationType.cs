/// <summary>
/// Two kinds of modification, ADD and REMOVE, with no other cases.
/// </summary>
public enum ModificationType
	{
		ADD,
		REMOVE
	}
