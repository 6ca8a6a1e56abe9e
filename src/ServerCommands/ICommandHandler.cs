using UnityEngine;
using LitJson;
using ServerCommands;
using JsonRPC;

namespace ServerCommands
{
    /// <summary>
    /// Common base of the handlers that CommandHandler holds by method name.
    /// </summary>
    public interface IRequestHandlerBase
    {
    }

    /// <summary>
    /// Handles notifications, which carry no id and get no reply.
    /// </summary>
    public interface IRequestHandler: IRequestHandlerBase
    {
        void Handle(JsonData parameters);
    }

	/// <summary>
	/// Handles requests carrying an id; the reply goes through the given Response.
	/// </summary>
	public interface IRequestWithResponseHandler : IRequestHandlerBase
	{
		void Handle(JsonData parameters, Response response);
	}
}
