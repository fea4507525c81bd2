// Stand-in for the Multiplayer Piano server, the host that NMPB.Recorder joins: one room on
// localhost, on the port that the command line gives, with only the messages that it uses.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{args[0]}/");
listener.Start();
Console.WriteLine("listening");
// The joined players by their sockets; every message is handled and sent under its lock.
var players = new Dictionary<WebSocket, JsonObject>();
var count = 0;
while (true)
  _ = Serve(await listener.GetContextAsync());

long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

// A "p" message: the player's object.
JsonNode P(JsonObject player)
{
  var message = (JsonObject)player.DeepClone();
  message["m"] = "p";
  return message;
}

void Send(WebSocket socket, JsonNode message)
{
  try
  {
    socket.SendAsync(Encoding.UTF8.GetBytes($"[{message.ToJsonString()}]"), WebSocketMessageType.Text, true, default).Wait();
  }
  catch (Exception) { }
}

void SendOthers(WebSocket socket, JsonNode message)
{
  foreach (var other in players.Keys.Where(other => other != socket))
    Send(other, message);
}

void Handle(WebSocket socket, JsonObject me, JsonNode message)
{
  switch ((string)message["m"])
  {
    case "hi":
      Send(socket, new JsonObject { ["m"] = "hi", ["t"] = Now(), ["u"] = me.DeepClone() });
      break;
    case "ch":
      players[socket] = me;
      var ppl = new JsonArray(players.Values.Select(player => player.DeepClone()).ToArray());
      // The channel object carries only the requested _id; Multiplayer Piano's server also sends
      // the channel's settings there.
      Send(socket, new JsonObject { ["m"] = "ch", ["ch"] = new JsonObject { ["_id"] = message["_id"]?.DeepClone() }, ["p"] = (string)me["id"], ["ppl"] = ppl });
      SendOthers(socket, P(me));
      break;
    case "userset":
      foreach (var key in new[] { "name", "color" })
        if (message["set"]?[key] is JsonNode value)
          me[key] = value.DeepClone();
      foreach (var other in players.Keys)
        Send(other, P(me));
      break;
    case "n":
      message["p"] = (string)me["id"];
      message["t"] ??= Now();
      SendOthers(socket, message);
      break;
  }
}

async Task Serve(HttpListenerContext context)
{
  var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
  var id = Interlocked.Increment(ref count);
  var me = new JsonObject { ["id"] = $"{id}", ["_id"] = $"user{id}", ["name"] = "Anonymous", ["color"] = $"#{id * 0x3a5f17 % 0x1000000:x6}" };
  var buffer = new byte[1 << 16];
  try
  {
    while (true)
    {
      var frame = new MemoryStream();
      WebSocketReceiveResult result;
      do
      {
        result = await socket.ReceiveAsync(buffer, default);
        frame.Write(buffer, 0, result.Count);
      } while (!result.EndOfMessage);
      if (result.MessageType == WebSocketMessageType.Close)
        break;
      lock (players)
        foreach (var message in JsonNode.Parse(frame.ToArray()).AsArray())
          Handle(socket, me, message);
    }
  }
  catch (WebSocketException) { }
  lock (players)
  {
    players.Remove(socket);
    SendOthers(socket, new JsonObject { ["m"] = "bye", ["p"] = (string)me["id"] });
  }
  socket.Dispose();
}
