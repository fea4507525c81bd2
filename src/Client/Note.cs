/*
 * One note of a note buffer, as Player reads it.
 */
namespace NMPB.Client
{
  public class Note
  {
    public string Value;
    public double Velocity;
    public int Delay;
    public int Stop;
  }
}
