namespace CT.Net
{
    /// <summary>
    /// An interface to tell us not to retry the operation because it won't do any good.
    /// arises from bad parameters/missing memory.
    /// </summary>
    public interface IFatalException
    {
        /// <summary>
        /// The message to report when an operation is abandoned without retry.
        /// </summary>
        string Message { get; }
    }
}
