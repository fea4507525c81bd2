namespace NMPB.Client
{
  public class UserNoteBufferEventArgs : UserBaseEventArgs
  {
    /// <summary>
    /// Server time of the buffer, in ms.
    /// </summary>
    public long Time;
    public Note[] Notes;
  }
}
