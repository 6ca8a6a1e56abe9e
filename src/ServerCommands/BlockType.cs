/*
 * Block kinds in ServerCommands; Floor comes first, so it holds zero.
 */
namespace ServerCommands
{
    public enum BlockType
	{
		Floor,
		Stone,
		Gold,
		Emerald,
		HardStone
	}
}
