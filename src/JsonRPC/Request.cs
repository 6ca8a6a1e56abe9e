/*
 * Builds requests with method, params and an id from a counter shared by all requests, then sends
 * them as JSON text over a WebSocket. If a callback is set at Send time, the request watches
 * incoming messages, handles the first one with a matching id that carries a result or error, then
 * stops watching. The generic form turns raw JsonData into typed objects by calling Load on a new
 * instance.
 */
using System;
using WebSocketSharp;
using LitJson;

namespace JsonRPC {

	public class Request<TResult, TError> : Request where TResult : IJsonDataLoader, new() where TError : IJsonDataLoader, new()
	{
		public Action<TResult> OnResult;
		public Action<TError> OnError;

		public Request(string method, JsonData parameters = null) : base(method, parameters)
		{
			// Hooking the base callbacks makes them non-null, so Send on a typed request always
			// subscribes, even with no typed callback set.
			base.OnResult += delegate(JsonData data) {
				if(OnResult != null) {
					TResult handler = new TResult ();
					handler.Load (data);
					OnResult (handler);
				}
			};

			base.OnError += delegate(JsonData data) {
				if(OnError != null) {
					TError handler = new TError ();
					handler.Load (data);
					OnError (handler);
				}
			};
		}
	}

	public class Request
	{
		JsonData request;
		private static int nextRequestId = 0;

		public Action<JsonData> OnResult;
		public Action<JsonData> OnError;

		WebSocket socket;
		int id;

		public Request(string method, JsonData parameters = null)
		{
			// Ids start at 0 and go up by one for each Request built, typed or not.
			id = nextRequestId++;

			request = new JsonData ();
			request ["method"] = method;
			request ["params"] = parameters;
			request ["id"] = this.id;
		}

		public void Send(WebSocket socket)
		{
			this.socket = socket;

			// Callbacks must be assigned before Send; one assigned later is never reached.
			if(OnError != null || OnResult != null) {
				socket.OnMessage += socket_OnMessage;
			}

			string data = JsonMapper.ToJson(request);
			socket.Send(data);
		}

		void socket_OnMessage (object sender, MessageEventArgs e)
		{
			Dispatcher.Dispatch(() => {
				JsonData response = JsonMapper.ToObject(e.Data);

				if(!IsResponse(response)) {
					return;
				}

				if(OnError != null || OnResult != null) {
					socket.OnMessage -= socket_OnMessage;
				}

				HandleResponse(response);
			});
		}

		private void HandleResponse(JsonData response)
		{
			if(response.HasKey("error") && OnError != null) {
				OnError(response["error"]);
			} else if(response.HasKey("result") && OnResult != null) {
				OnResult(response["result"]);
			}
		}

		private bool IsResponse(JsonData response)
		{
			return
				response.HasKey("id") &&
				((int) response["id"]) == id &&
				(response.HasKey("result") || response.HasKey("error"));
		}
	}
}
