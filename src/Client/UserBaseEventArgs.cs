/*
 * Event data naming the player that UserUpdated or UserLeft concerns.
 */
using System;

namespace NMPB.Client
{
  public class UserBaseEventArgs : EventArgs
  {
    public UserBase User;
  }
}
