// Stand-in for ImapX.Parsing.CommandProcessor and ImapX.Authentication.ImapCredentials of the ImapX fork:
// own code written from the callers in this repository; not the vendor's code.
namespace ImapX.Parsing
{
    /// <summary>Receives every response line of a command sent with ImapClient.SendAndReceive.</summary>
    public abstract class CommandProcessor
    {
        /// <summary>When set, a "+ ..." continuation is answered with the bytes of AppendCommandData.</summary>
        public bool TwoWayProcessing { get; protected set; }

        public abstract void ProcessCommandResult(string data);

        public virtual byte[] AppendCommandData(string serverResponse)
        {
            return new byte[] { 13, 10 };
        }
    }
}

namespace ImapX.Authentication
{
    /// <summary>Login method: ImapClient.Login sends ToCommand with the credentials as processor.</summary>
    public abstract class ImapCredentials : ImapX.Parsing.CommandProcessor
    {
        public abstract string ToCommand(ImapX.Capability capabilities);

        public abstract bool IsSupported(ImapX.Capability capabilities);
    }
}
