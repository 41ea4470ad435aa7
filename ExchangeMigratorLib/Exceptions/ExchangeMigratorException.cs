/*
 * Defines the library's own exception type, a serializable subclass of Exception whose
 * constructors and GetObjectData only pass the message, inner exception or serialization data
 * through to the base class.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Serialization;


namespace Zaltavex.ExchangeMigratorLib.Exceptions
{
    [Serializable()]
    public class ExchangeMigratorException : Exception
    {
        public ExchangeMigratorException() : base() {}
        public ExchangeMigratorException(string message) : base(message) {}
        public ExchangeMigratorException(string message, Exception inner) : base(message, inner) { }

        // A constructor is needed for serialization when an
        // exception propagates from a remoting server to the client. 
        protected ExchangeMigratorException(System.Runtime.Serialization.SerializationInfo info,
                                            System.Runtime.Serialization.StreamingContext context) : base(info, context)  {}

#pragma warning disable CS0672 // Member overrides obsolete member
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { base.GetObjectData(info, context); } 
#pragma warning restore CS0672 // Member overrides obsolete member
    }
}
