/*
 * A plain exception type with the three usual constructors, each passing its arguments to
 * Exception.
 */
namespace LormeDor.Front.ChoiceQr.Services
{
    using System;

    public class UserDefinedException : Exception
    {
        public UserDefinedException() {}
        
        public UserDefinedException(string message) : base(message) {}
        
        public UserDefinedException(string message, Exception innerException) : base(message, innerException) {}
    }
}
