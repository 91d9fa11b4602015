/*
 * Exception type signalling that a user already has too many players.
 */
namespace Syranex.Sdk.Exceptions
{
  using System;

  public class UserHasTooManyPlayersException : Exception
  {
    public UserHasTooManyPlayersException(string message) : base(message)
    {
    }
  }
}
