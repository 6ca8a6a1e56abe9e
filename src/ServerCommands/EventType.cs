/*
 * Event kinds in ServerCommands; Dig is the only case.
 */
namespace ServerCommands
{
    public enum EventType
	{
		Dig
	}
}
