// Stand-in for the Sanford.Multimedia.Midi package, which no registry here serves: only the
// members that NMPB.Recorder calls, handing the writing of the file on to NAudio.Midi.
using System;
using System.Collections.Generic;
using NAudio.Midi;

namespace Sanford.Multimedia.Midi
{
  public enum ChannelCommand { NoteOff = 0x80, NoteOn = 0x90, ProgramChange = 0xC0 }

  public enum MetaType { TrackName = 3 }

  public class MidiMessage
  {
    internal MidiEvent Event;
  }

  public class ChannelMessage : MidiMessage
  {
    public ChannelMessage(ChannelCommand command, int channel, int data1, int data2 = 0)
    {
      Event = MidiEvent.FromRawMessage((int)command | channel | data1 << 8 | data2 << 16);
    }
  }

  public class TempoChangeBuilder
  {
    public int Tempo;
    public MidiMessage Result;

    public void Build()
    {
      Result = new MidiMessage { Event = new TempoEvent(Tempo, 0) };
    }
  }

  public class MetaTextBuilder
  {
    public MidiMessage Result;

    public MetaTextBuilder(MetaType type, string text)
    {
      Result = new MidiMessage { Event = new TextEvent(text, (MetaEventType)type, 0) };
    }

    /// <summary>
    /// Result is already set by the constructor, so this Build does nothing; in
    /// Sanford.Multimedia.Midi, Build is what creates Result.
    /// </summary>
    public void Build() { }
  }

  public class Track
  {
    internal readonly List<MidiEvent> Events = new List<MidiEvent>();

    public void Insert(int position, MidiMessage message)
    {
      var midi_event = message.Event.Clone();
      midi_event.AbsoluteTime = position;
      Events.Add(midi_event);
    }
  }

  public class Sequence : IDisposable
  {
    private readonly MidiEventCollection _events;

    public Sequence(int division)
    {
      _events = new MidiEventCollection(1, division);
    }

    public void Add(Track track)
    {
      _events.AddTrack(track.Events);
    }

    public void Save(string fileName)
    {
      _events.PrepareForExport();
      MidiFile.Export(fileName, _events);
    }

    public void Dispose() { }
  }
}
