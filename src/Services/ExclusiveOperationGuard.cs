namespace SYDATRA.Services
{
    /// <summary>
    /// Lets one long window operation run at a time; a running scan refuses the others.
    /// </summary>
    public class ExclusiveOperationGuard
    {
        private readonly object _sync = new();

        /// <summary>The operation that holds the guard; null when free.</summary>
        public string? CurrentOperationName { get; private set; }

        public ExclusiveOperationEnterResult TryEnter(string operationName, bool isScanning)
        {
            lock (_sync)
            {
                if (isScanning)
                {
                    return ExclusiveOperationEnterResult.Scanning;
                }

                if (CurrentOperationName != null)
                {
                    return ExclusiveOperationEnterResult.Busy;
                }

                CurrentOperationName = operationName;
                return ExclusiveOperationEnterResult.Entered;
            }
        }

        public void Exit()
        {
            lock (_sync)
            {
                CurrentOperationName = null;
            }
        }
    }
}
