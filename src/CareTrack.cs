/*
 * Collects one performer's timed note events in 128 per-pitch lists kept in time order, then turns
 * them into a MIDI track. Add inserts each event in order. ToTrack first runs PrepareForMidi,
 * which adds stop events to those same lists in place, and then emits one channel-0 message per
 * stored event.
 */
using System.Collections.Generic;
using Sanford.Multimedia.Midi;

namespace NMPB.Recorder
{

  public class CareTrack
  {
    /// <summary>
    /// One event on a pitch: Stop marks a release, and Time is the tick at which ToTrack places it.
    /// </summary>
    public struct Note
    {
      public int Time;
      public bool Stop;
      public byte Volume;

      public Note(int time, byte volume, bool stop)
      {
        Time = time;
        Volume = volume;
        Stop = stop;
      }
    }
    /// <summary>
    /// The index is the pitch number from 0 to 127, which ToTrack also writes as the MIDI note
    /// number.
    /// </summary>
    private readonly LinkedList<Note>[] _piano = new LinkedList<Note>[128];

    public CareTrack()
    {
      for (int i = 0; i < _piano.Length; i++)
        _piano[i] = new LinkedList<Note>();
    }

    public void Add(int i, Note note)
    {
      if (i < 0 || i > 127)
        return;

      var list_of_notes = _piano[i];
      if (list_of_notes.Count == 0)
      {
        list_of_notes.AddLast(note);
      }
      else
      {
        var current = list_of_notes.Last;
        // Walks back from the tail so that time-ordered input costs one step; a note earlier than
        // every stored note goes first.
        while (note.Time < current.Value.Time && current != list_of_notes.First)
          current = current.Previous;

        // An event whose time equals a stored one lands after it, so simultaneous events keep
        // their arrival order. For example, adding 15 to 10,20,30 walks back to 10 and inserts
        // after it, while adding 5 stops at the head and goes first.
        if (note.Time < current.Value.Time)
          list_of_notes.AddFirst(note);
        else
          list_of_notes.AddAfter(current, note);
      }
    }

    /// <summary>
    /// Добавляет закрывающие ноты и возможно дублирует открывающие
    /// </summary>
    private void PrepareForMidi(int noteLength)
    {
      foreach (var list_of_notes in _piano)
      {
        if (list_of_notes.Count == 0)
          continue;

        var current = list_of_notes.First;

        do
        {
          // For a group of start events sharing one time, open_cords counts the starts in that
          // group. For example, with noteLength 500, two starts at 100 followed by a start at 300
          // get two stops at 299. With nothing after them, they get two stops at 600.
          if (!current.Value.Stop)
          {
            var open_cords = 1;
            while (current.Next != null && current.Next.Value.Time == current.Value.Time)
            {
              if (!current.Next.Value.Stop)
                open_cords++;

              current = current.Next;
            }

            if (current.Next == null || current.Next.Value.Time - current.Value.Time > noteLength)
            {
              for (var i = 0; i < open_cords; i++)
                list_of_notes.AddAfter(current, new Note(current.Value.Time + noteLength, current.Value.Volume, true));
            }

            if (current.Next != null && !current.Next.Value.Stop)
            {
              for (var i = 0; i < open_cords; i++)
                list_of_notes.AddBefore(current.Next, new Note(current.Next.Value.Time - 1, current.Value.Volume, true));
            }
          }

          current = current.Next;
        } while (current != null);
      }
    }

    public Track ToTrack(int noteLength)
    {
      PrepareForMidi(noteLength);

      var track = new Track();
      track.Insert(0, new ChannelMessage(ChannelCommand.ProgramChange, 0, 0));

      for (int j = 0; j < _piano.Length; j++)
      {
        foreach (var note in _piano[j])
          track.Insert(note.Time, new ChannelMessage(note.Stop ? ChannelCommand.NoteOff : ChannelCommand.NoteOn, 0, j, note.Volume));
      }

      return track;
    }
  }
}
