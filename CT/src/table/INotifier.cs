namespace table
{
    /// <summary>
    /// Listen to our logger.
    /// </summary>
    public interface INotifier
    {
        /// <summary>
        /// Add an IntPtr to a listener that can be Set later.
        /// The Listener is expected to set pointers as ManualReset events.
        /// </summary>
        /// <param name="handle">A Windows Event Handle, an IntPtr of a ManualReset event.</param>
        void AddHandle(System.Object handle);
        /// <summary>
        /// Send a message to all our handle Listeners.
        /// </summary>
        void Signal();
    }
}
