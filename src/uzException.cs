/*
 * Defines an exception type that adds no members of its own, with constructors that pass message
 * and inner exception straight to System.Exception.
 */
using System;

namespace velririo
{
  /// <summary>
  /// A velririo exception
  /// </summary>
  [ Serializable() ]
  public partial class uzException : System.Exception
  {
    public uzException()
        : base()
    {

    }

    public uzException(string message)
        : base( message )
    {

    }

    /// <summary>
    /// Passes a null message, so the base class reports its default message text.
    /// </summary>
    public uzException(System.Exception innerException)
        : base(null, innerException)
    {

    }

    public uzException(string message, System.Exception innerException)
        : base(message,innerException)
    {

    }



  }
}
