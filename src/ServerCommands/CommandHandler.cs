/*
 * Parses each WebSocket message as JSON and routes requests to handlers registered under their
 * "method" name. Requests with an "id" also receive a Response tied to this socket and that id.
 */
using UnityEngine;
using System.Collections.Generic;

using LitJson;
using WebSocketSharp;
using JsonRPC;

namespace ServerCommands
{
    public class CommandHandler
	{
		private WebSocket socket;

		private Dictionary<string, IRequestHandlerBase> handlers = new Dictionary<string, IRequestHandlerBase>();

		public CommandHandler(WebSocket socket)
		{
			this.socket = socket;

			this.socket.OnMessage += socket_OnMessage;
		}

		public IRequestHandlerBase this[string key]
		{
			get { return handlers[key]; }
			// Uses Add, so registering the same name twice throws instead of replacing the
			// handler.
			set { handlers.Add(key, value); }
		}

		private void socket_OnMessage(object sender, WebSocketSharp.MessageEventArgs e)
		{
			Dispatcher.Dispatch(() => 
			{
				JsonData data = JsonMapper.ToObject(e.Data);

				if(!IsRequest(data)) return;


				IRequestHandlerBase requestHandler;

				if(!handlers.TryGetValue((string)data["method"], out requestHandler)) return;


				// The registered handler must implement the interface matching whether an id is
				// present, or the cast throws.
				if(data.HasKey("id"))
				{
					Response response = new Response(socket, (int) data["id"]);
					((IRequestWithResponseHandler) requestHandler).Handle(data["params"], response);
				}

				else
				{
					((IRequestHandler) requestHandler).Handle(data["params"]);
				}
			});
		}

		private bool IsRequest(JsonData request)
		{
			return request.HasKey("method");
		}
	}
}
