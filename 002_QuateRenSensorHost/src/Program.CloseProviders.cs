internal partial class Program
{
    private sealed partial class HostState
    {
        private readonly object closeGate = new();

        /// <summary>
        /// Closes every provider once, from the run's end or from process exit: the publisher first
        /// (a join failure must not stop the rest), then the motherboard session so fan control is
        /// handed back while the hardware library is still open, then AMD, the hardware library and
        /// the frame counters.
        /// </summary>
        internal void CloseProviders()
        {
            lock (closeGate)
            {
                if (providersClosed) return;
                providersClosed = true;
                try { framePublisher?.Dispose(); }
                catch (InvalidOperationException ex) { Console.Error.WriteLine(ex.Message); }
                motherboardFans?.Dispose();
                motherboardFans = null;
                amdProvider?.Dispose();
                lhmProvider?.Dispose();
                displayFrames?.Dispose();
                gameFrames?.Dispose();
            }
        }
    }
}
