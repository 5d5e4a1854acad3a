namespace SelmeNex.Domain.Interfaces.Remote
{
    /// <summary>
    /// Connection stages; a connection normally moves forward through them in the order listed.
    /// </summary>
    public enum RemoteConnectionStatus
    {
        /// <summary>
        /// Waiting for the instance pairing codes response
        /// </summary>
        Discovery,
        /// <summary>
        /// Can't send the code until after connect
        /// </summary>
        Handshaking,
        /// <summary>
        /// Once the code is sent, the status is trying to pair
        /// </summary>
        UnPaired,
        /// <summary>
        /// If the remote app is running, this should be right away, but
        /// it may also be waiting on the player to connect
        /// </summary>
        Paired,
        /// <summary>
        /// This is the same as Reconciled, but has indication that the parie
        /// has uploaded preparation data
        /// </summary>
        Preparing,
        /// <summary>
        /// We are done and we are just waiting 
        /// for the response from the test taker stating they are ready
        /// </summary>
        Prepared,
        /// <summary>
        /// Syncing state with the server again, for example after a reconnect.
        /// </summary>
        Reconciling,
        /// <summary>
        /// State is synced with the server again.
        /// </summary>
        Reconciled,
        /// <summary>
        /// Connected to a remote but not paired with it yet.
        /// </summary>
        Connected = UnPaired,
        /// <summary>
        /// Paired, so the connection's own status applies from here on.
        /// </summary>
        Internet = Paired
    }
}
