/*
 * Records each user's notes from a Player into one CareTrack per user id and writes them out as a
 * MIDI file. While Recording is set, OnNoteBuffer maps each note to a pitch index, a volume and a
 * time relative to StartTime. StopRecord and ContinueRecord pause and resume by moving StartTime
 * forward. Save stops recording, then writes a tempo track followed by one track per user, named
 * from Names.
 */
using System.Collections.Generic;
using System.Linq;
using NMPB.Client;
using Sanford.Multimedia.Midi;

namespace NMPB.Recorder
{
  public class Recorder
  {
    private Player _client;
    private Dictionary<string, CareTrack> _tracks = new Dictionary<string, CareTrack>();
    public long StartTime;
    public long StopTime;
    public bool Recording;
    /// <summary>
    /// When null, every user is recorded; otherwise only the ids it contains are recorded.
    /// </summary>
    public IEnumerable<string> Enabled;
    public Dictionary<string, string> Names = new Dictionary<string, string>();
    private List<string> _notes = NoteConverter.Notes.ToList();
    public int NoteLength = 500;

    public Recorder(Player client)
    {
      _client = client;
      _client.NoteBufferReceived += OnNoteBuffer;
      _client.UserUpdated += SaveName;
    }

    private void SaveName(object sender, UserBaseEventArgs e)
    {
      if (!Names.ContainsKey(e.User.Auid))
        Names.Add(e.User.Auid, e.User.Name);
      else
        Names[e.User.Auid] = e.User.Name;
    }

    private static int Clamp(int val, int min, int max)
    {
      return val < min ? min : val > max ? max : val;
    }

    public void StartRecord()
    {
      StartTime = _client.GetSTime();
      StopTime = 0;
      _tracks = new Dictionary<string, CareTrack>();
      ContinueRecord();
    }

    public void StopRecord()
    {
      if (!Recording)
        return;
      Recording = false;
      StopTime = _client.GetSTime();
    }

    public void ContinueRecord()
    {
      if (Recording)
        return;
      if (StartTime <= 0)
        StartRecord();
      // Moves StartTime forward by the pause length so times carry on from where they stopped. For
      // example, starting at 1000, stopping at 5000 and resuming at 8000 gives StartTime 4000, so
      // the next note lands near 4000 again.
      if (StopTime > 0)
        StartTime = _client.GetSTime() - StopTime + StartTime;
      Recording = true;
    }

    private void OnNoteBuffer(object sender, UserNoteBufferEventArgs e)
    {
      if (!Recording)
        return;

      if (Enabled != null && !Enabled.Contains(e.User.Auid))
        return;

      if (!_tracks.ContainsKey(e.User.Auid))
        _tracks.Add(e.User.Auid, new CareTrack());

      var track = _tracks[e.User.Auid];

      foreach (var note in e.Notes)
      {
        // A note missing from NoteConverter.Notes gives index -1, which clamps to pitch 0. A
        // velocity of 0.5 becomes volume 64, and 1.0 clamps to 127.
        var val = Clamp(_notes.IndexOf(note.Value), 0, 127);
        var vol = (byte)Clamp((int)System.Math.Round(note.Velocity * 128d), 0, 127);
        var time = (int)(e.Time + note.Delay - StartTime);
        time = System.Math.Max(0, time);
        track.Add(val, new CareTrack.Note(time, vol, note.Stop == 1));
      }
    }

    public void Save(string file)
    {
      StopRecord();

      var tempo_track = new Track();
      // A tempo of 192000 microseconds per quarter note over 192 ticks per quarter makes one tick
      // last 1 ms, so stored times and NoteLength play back as milliseconds.
      var tempo = new TempoChangeBuilder { Tempo = 60 * 16 * 200 };
      tempo.Build();
      tempo_track.Insert(0, tempo.Result);

      using (var file_sequence = new Sequence(16 * 12))
      {
        file_sequence.Add(tempo_track);

        foreach (var entry in _tracks)
        {
          var track = entry.Value.ToTrack(NoteLength);

          if (Names.ContainsKey(entry.Key))
          {
            var name = new MetaTextBuilder(MetaType.TrackName, Names[entry.Key]);
            name.Build();
            track.Insert(0, name.Result);
          }

          file_sequence.Add(track);
        }

        file_sequence.Save(file);
      }
    }
  }
}
