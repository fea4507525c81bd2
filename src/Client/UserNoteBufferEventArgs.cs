/*
 * Adds one buffer's server time and parsed notes to its player.
 */
namespace NMPB.Client
{
  public class UserNoteBufferEventArgs : UserBaseEventArgs
  {
    public long Time;
    public Note[] Notes;
  }
}
