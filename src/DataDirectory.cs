/// <summary>
/// Two choices of data directory: DataPath or PersistentDataPath.
/// </summary>
public enum DataDirectory
	{
		DataPath,
		PersistentDataPath
	}
