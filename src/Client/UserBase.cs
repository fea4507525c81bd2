/*
 * A player's Auid, name and color as Client reads them.
 */
namespace NMPB.Client
{
  public class UserBase
  {
    public string Auid;
    public string Name;
    public string Color;
  }
}
