/*
 * Adds note buffers to Client's handling, after the base class has handled the message. An "n"
 * message from a player already in Users becomes a NoteBufferReceived event carrying that player,
 * the server time t and the notes. Missing velocity, delay and stop default to 0.5, 0 and 0, and
 * notes from unknown ids are dropped.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NMPB.Client
{
  public class Player : Client
  {
    public event EventHandler<UserNoteBufferEventArgs> NoteBufferReceived;

    public Player(Uri server, string room) : base(server, room)
    {
    }

    protected override void Handle(JObject message)
    {
      base.Handle(message);
      if ((string)message["m"] == "n" && Users.TryGetValue((string)message["p"], out var user))
        NoteBufferReceived?.Invoke(this, new UserNoteBufferEventArgs
        {
          User = user,
          Time = (long)message["t"],
          Notes = message["n"].Select(note => new Note
          {
            Value = (string)note["n"],
            Velocity = (double?)note["v"] ?? 0.5,
            Delay = (int?)note["d"] ?? 0,
            Stop = (int?)note["s"] ?? 0
          }).ToArray()
        });
    }
  }
}
