/*
 * Exception type signalling that a requested user could not be found.
 */
namespace Syranex.Sdk.Exceptions
{
  using System;

  public class UserNotFoundException : Exception
  {
    public UserNotFoundException(string message) : base(message)
    {
    }
  }
}
