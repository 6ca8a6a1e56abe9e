/*
 * Entity kinds in ServerCommands; Player is the only case.
 */
namespace ServerCommands
{
    public enum EntityType
	{
		Player
	}
}
