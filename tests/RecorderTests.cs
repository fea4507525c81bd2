using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NAudio.Midi;
using NMPB.Client;
using Sanford.Multimedia.Midi;
using Xunit;

namespace NMPB.Recorder.Tests
{
  /// <summary>
  /// The stand-in piano server, built by the README's test command.
  /// </summary>
  public class Server : IDisposable
  {
    public const string Url = "ws://localhost:5123";
    /// <summary>
    /// The path climbs from the test output folder to the built server, which listens on the port
    /// that Url names.
    /// </summary>
    private readonly Process _process = Process.Start(new ProcessStartInfo("dotnet", AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs/PianoServer/bin/Debug/net10.0/PianoServer.dll 5123") { UseShellExecute = false, RedirectStandardOutput = true });

    public Server()
    {
      // The server prints "listening" once its listener has started, so waiting for that line
      // keeps tests from connecting too early.
      _process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
      _process.Kill();
    }
  }

  public class RecorderTests : IClassFixture<Server>
  {
    private readonly Player _player = new Player(new Uri(Server.Url), "lobby");
    private readonly Recorder _recorder;
    private int _buffers;

    public RecorderTests(Server server)
    {
      _recorder = new Recorder(_player);
      // Note buffers arrive on the client's reader thread; tests wait on this count so the notes
      // are in before they save.
      _player.NoteBufferReceived += (sender, e) => _buffers++;
    }

    private static void WaitFor(Func<bool> done)
    {
      // At most 500 rounds of 10 ms, about five seconds; DoEvents lets calls marshalled to a
      // control's thread run meanwhile.
      for (var i = 0; !done(); i++)
      {
        Assert.True(i < 500, "timed out");
        Application.DoEvents();
        Thread.Sleep(10);
      }
    }

    private void Start()
    {
      _player.Start();
      // The room's player list arrives asynchronously, so the test waits until _recorder.Names
      // holds an entry.
      WaitFor(() => _recorder.Names.Count > 0);
    }

    // Another player, played by the test: ' stands for ".
    private static ClientWebSocket Join(string name)
    {
      var socket = new ClientWebSocket();
      socket.ConnectAsync(new Uri(Server.Url), CancellationToken.None).Wait();
      // The server handles a batch in order, so the player joins as Anonymous and is then renamed,
      // each step reaching the recorder as a "p" message.
      Send(socket, "{'m':'ch','_id':'lobby'},{'m':'userset','set':{'name':'" + name + "','color':'#ff0000'}}");
      return socket;
    }

    private static void Send(ClientWebSocket socket, string messages)
    {
      var bytes = Encoding.UTF8.GetBytes("[" + messages.Replace('\'', '"') + "]");
      socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
    }

    private static void Play(ClientWebSocket socket, long time, string note)
    {
      // The server keeps an explicit t, so tests choose note times relative to StartTime or the
      // client's server time.
      Send(socket, "{'m':'n','t':" + time + ",'n':[" + note + "]}");
    }

    private static MidiEventCollection Read(Action<string> save)
    {
      var file = Path.GetTempFileName();
      save(file);
      return new MidiFile(file, false).Events;
    }

    private static string Notes(IEnumerable<MidiEvent> track)
    {
      return string.Join(", ", track.OfType<NoteEvent>().Select(e => $"{e.CommandCode} {e.NoteNumber} {e.Velocity} @{e.AbsoluteTime}"));
    }

    // The players' notes by track name.
    private Dictionary<string, string> Save()
    {
      var events = Read(_recorder.Save);
      // Track 0 must hold the tempo. The other tracks, one per recorded player, are keyed by their
      // name event, and Single requires exactly one per track.
      Assert.Contains(events[0], e => (e as TempoEvent)?.MicrosecondsPerQuarterNote == 192000);
      return events.Skip(1).ToDictionary(track => track.OfType<TextEvent>().Single().Text, Notes);
    }

    [Fact]
    public void SavesATrackForEachPlayerNamedAfterThem()
    {
      Start();
      var ann = Join("Ann");
      var bob = Join("Bob");
      Assert.Empty(Save());
      _recorder.StartRecord();
      Play(ann, _recorder.StartTime + 100, "{'n':'c3','v':'0.5'}");
      // c3 is key 60 and velocity 0.5 gives 64; a-1 is key 21 and 0.25 gives 32. Bob's delay of 50
      // moves his note from 250 to 300, and each note lasts 500 ticks.
      Play(bob, _recorder.StartTime + 250, "{'n':'a-1','v':0.25,'d':50}");
      WaitFor(() => _buffers == 2);

      var tracks = Save();
      Assert.Equal(2, tracks.Count);
      Assert.Equal("NoteOn 60 64 @100, NoteOff 60 64 @600", tracks["Ann"]);
      Assert.Equal("NoteOn 21 32 @300, NoteOff 21 32 @800", tracks["Bob"]);
    }

    [Fact]
    public void LeavesOutThePauseAndWhatWasPlayedInIt()
    {
      Start();
      var ann = Join("Ann");
      _recorder.StartRecord();
      _recorder.StopRecord();
      // Played during the pause, c3 must not reach the file.
      Play(ann, _player.GetSTime(), "{'n':'c3'}");
      WaitFor(() => _buffers == 1);
      Thread.Sleep(500);
      _recorder.ContinueRecord();
      Play(ann, _player.GetSTime(), "{'n':'d3'}");
      WaitFor(() => _buffers == 2);

      // Splitting "NoteOn 62 64 @0, ..." on @ and commas leaves the first note in notes[0] and its
      // tick in notes[1]. The tick must not include the 500 ms pause.
      var notes = Save()["Ann"].Split('@', ',');
      Assert.Equal("NoteOn 62 64 ", notes[0]);
      Assert.InRange(int.Parse(notes[1]), 0, 100);
    }

    [Fact]
    public void ShowsThePlayersAndRecordsTheCheckedOnes()
    {
      var panel = new FlowLayoutPanel();
      // Reading Handle creates the panel's window handle before the player starts.
      Assert.NotEqual(IntPtr.Zero, panel.Handle);
      var users = new UserControl(panel, _player);
      _recorder.Enabled = users.Checked;
      Start();
      _recorder.StartRecord();
      var eve = Join("Eve");
      CheckBox box = null;
      WaitFor(() => (box = panel.Controls.OfType<CheckBox>().FirstOrDefault(c => c.Text == "Eve")) != null);
      Assert.Equal(Color.Red.ToArgb(), box.ForeColor.ToArgb());
      // The box's Name is one character followed by the player's id.
      var id = box.Name.Substring(1);
      Assert.Contains(id, users.Checked);

      box.Checked = false;
      Assert.DoesNotContain(id, users.Checked);
      Play(eve, _player.GetSTime(), "{'n':'c3'}");
      WaitFor(() => _buffers == 1);
      Assert.Empty(Save());

      // Ending Eve's connection makes the server send "bye", after which her box should be hidden.
      eve.Dispose();
      WaitFor(() => !box.Visible);
    }

    [Fact]
    public void ClosesEachNoteOfATrack()
    {
      var care = new CareTrack();
      // Key 60 alone, 62 struck again within NoteLength, 64 twice at one instant, 65 before its
      // stored note.
      foreach (var (key, time) in new[] { (60, 1000), (62, 0), (62, 200), (64, 0), (64, 0), (65, 1000), (65, 500) })
        care.Add(key, new CareTrack.Note(time, 64, false));

      var track = Read(file =>
      {
        using (var sequence = new Sequence(192))
        {
          sequence.Add(care.ToTrack(500));
          sequence.Save(file);
        }
      })[0];
      string Key(int key) => Notes(track.Where(e => (e as NoteEvent)?.NoteNumber == key)).Replace(key + " 64 ", "");
      Assert.Equal("NoteOn @1000, NoteOff @1500", Key(60));
      // Key 62 is struck at 0 and again at 200, inside 500, so the first note ends at 199, one
      // tick before the second.
      Assert.Equal("NoteOn @0, NoteOff @199, NoteOn @200, NoteOff @700", Key(62));
      Assert.Equal("NoteOn @0, NoteOn @0, NoteOff @500, NoteOff @500", Key(64));
      Assert.Equal("NoteOn @500, NoteOff @999, NoteOn @1000, NoteOff @1500", Key(65));
    }
  }
}
