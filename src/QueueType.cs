/// <summary>
/// Two queue kinds, LOADING and UNLOADING, with no other cases.
/// </summary>
public enum QueueType
	{
		LOADING,
		UNLOADING
	}
