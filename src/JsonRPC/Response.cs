/*
 * Replies on the given socket: each call sends one JSON message holding the stored id plus either
 * an error or a result member.
 */
using WebSocketSharp;
using LitJson;

namespace JsonRPC
{
	public class Response
	{
		WebSocket socket;

		int id;

		public Response(WebSocket socket, int id)
		{
			this.id = id;
			this.socket = socket;
		}

		public void Error(JsonData error)
		{
			JsonData response = new JsonData ();
			response ["id"] = id;
			response ["error"] = error;

			string data = JsonMapper.ToJson (response);
			socket.Send (data);
		}

		public void Result(JsonData result)
		{
			JsonData response = new JsonData ();
			response ["id"] = id;
			response ["result"] = result;

			string data = JsonMapper.ToJson (response);
			socket.Send (data);
		}
	}
}
