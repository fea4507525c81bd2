/*
 * Connects to a piano server over a WebSocket, greets it with "hi", then reads on a background
 * thread. Each text message is parsed as a JSON array, and each object in it goes to Handle in
 * order. The server's "hi" answer sets the clock offset and leads to joining the room with "ch".
 * After that, "ch", "p" and "bye" keep Users current and raise UserUpdated or UserLeft, so
 * handlers run on the reader thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace NMPB.Client
{
  public class Client
  {
    private readonly ClientWebSocket _socket = new ClientWebSocket();
    private readonly Uri _server;
    private readonly string _room;
    /// <summary>
    /// Milliseconds to add to local Unix time to get server time; zero until the "hi" answer.
    /// </summary>
    private long _offset;
    // Players of the room by participant id.
    protected readonly Dictionary<string, UserBase> Users = new Dictionary<string, UserBase>();
    public event EventHandler<UserBaseEventArgs> UserUpdated;
    public event EventHandler<UserBaseEventArgs> UserLeft;

    public Client(Uri server, string room)
    {
      _server = server;
      _room = room;
    }

    public void Start()
    {
      _socket.ConnectAsync(_server, CancellationToken.None).Wait();
      Send(new JObject { ["m"] = "hi" });
      // As a background thread, the reader does not keep the process running.
      new Thread(Read) { IsBackground = true }.Start();
    }

    public long GetSTime()
    {
      return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _offset;
    }

    private void Send(JObject message)
    {
      // Messages go out wrapped in a one-element JSON array, the same batch shape that Read
      // parses.
      var bytes = Encoding.UTF8.GetBytes(new JArray(message).ToString());
      _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
    }

    private void Read()
    {
      // A message longer than this 64 KiB buffer arrives over several receives, which are joined
      // in frame.
      var buffer = new byte[1 << 16];
      try
      {
        while (_socket.State == WebSocketState.Open)
        {
          var frame = new MemoryStream();
          WebSocketReceiveResult result;
          do
          {
            result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
            frame.Write(buffer, 0, result.Count);
          } while (!result.EndOfMessage);

          if (result.MessageType == WebSocketMessageType.Text)
            foreach (JObject message in JArray.Parse(Encoding.UTF8.GetString(frame.ToArray())))
              Handle(message);
        }
      }
      // The connection was lost: reading ends.
      catch (AggregateException) { }
    }

    protected virtual void Handle(JObject message)
    {
      var kind = (string)message["m"];
      if (kind == "hi")
      {
        // GetSTime already adds the old offset, so this leaves the offset at t minus local time:
        // server t 1000500 at local 1000000 gives 500.
        _offset += (long)message["t"] - GetSTime();
        Send(new JObject { ["m"] = "ch", ["_id"] = _room });
      }
      if (kind == "ch")
        foreach (var player in message["ppl"])
          Update(player);
      if (kind == "p")
        Update(message);
      if (kind == "bye" && Users.TryGetValue((string)message["p"], out var user))
      {
        Users.Remove((string)message["p"]);
        UserLeft?.Invoke(this, new UserBaseEventArgs { User = user });
      }
    }

    /// <summary>
    /// Keeps one UserBase per id, so later updates change the object that handlers already hold;
    /// absent fields become null.
    /// </summary>
    private void Update(JToken player)
    {
      var id = (string)player["id"];
      if (!Users.TryGetValue(id, out var user))
        Users[id] = user = new UserBase();
      user.Auid = (string)player["_id"];
      user.Name = (string)player["name"];
      user.Color = (string)player["color"];
      UserUpdated?.Invoke(this, new UserBaseEventArgs { User = user });
    }
  }
}
