/*
 * Builds a table that maps each of the 128 MIDI key numbers to a note name with an octave number.
 */
using System.Linq;

namespace NMPB.Client
{
  public static class NoteConverter
  {
    /// <summary>
    /// Indexed by key % 12, so key 0 is "c"; key 0 becomes "c-2" once the octave is added.
    /// </summary>
    private static readonly string[] Names = { "c", "cs", "d", "ds", "e", "f", "fs", "g", "gs", "a", "as", "b" };

    // Index = MIDI key: 21 is "a-1", 60 "c3", 108 "c7".
    public static readonly string[] Notes = Enumerable.Range(0, 128).Select(key => Names[key % 12] + (key / 12 - 2)).ToArray();
  }
}
