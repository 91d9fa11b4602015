/*
 * Exception type signalling that a requested player could not be found.
 */
namespace Syranex.Sdk.Exceptions
{
  using System;

  public class PlayerNotFoundException : Exception
  {
    public PlayerNotFoundException(string message) : base(message)
    {
    }
  }
}
