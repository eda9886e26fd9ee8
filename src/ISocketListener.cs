namespace HARecFileRecoveryService
{
    /// <summary>
    /// Receives what SocketListener (a request on the standby) and SocketSender (a response on the
    /// active) have read.
    /// </summary>
    public interface ISocketListener
    {
        void OnReceiveSocketListener(StateObject stateObject);
        void OnReceiveSocketSender(StateObject stateObject);
    }
}
