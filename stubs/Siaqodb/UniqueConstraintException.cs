// Stand-in for the embedded object database (not the real library): the unique-constraint error type callers catch.
using System;

namespace Sqo.Exceptions
{
    public class UniqueConstraintException : Exception
    {
    }
}
