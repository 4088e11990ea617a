using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Per-product logger that routes every line through the shared CyriBex log policy.
    /// </summary>
    public sealed class CyribexLog
    {
        private readonly ManualLogSource logger;
        private readonly string prefix;
        public string Product { get; }

        private CyribexLog(ManualLogSource logger, string product)
        {
            this.logger = logger;
            Product = product;
            // The prefix is built once, so every line from this product starts with
            // "[Cyribex:<product>] ".
            prefix = "[Cyribex:" + product + "] ";
        }

        public static CyribexLog For(ManualLogSource logger, string product) => new CyribexLog(logger, product);

        public bool IsEnabled(LogSeverity severity) => CyribexLogging.Enabled(Product, severity);

        public void Info(string message) => CyribexLogging.Write(logger, Product, prefix, LogSeverity.Info, message);

        public void Warning(string message) => CyribexLogging.Write(logger, Product, prefix, LogSeverity.Warning, message);

        /// <summary>
        /// A null error is written as an empty message instead of failing.
        /// </summary>
        public void Error(object error) => CyribexLogging.Write(logger, Product, prefix, LogSeverity.Error, error?.ToString() ?? "");

        public void Verbose(string message) => CyribexLogging.Write(logger, Product, prefix, LogSeverity.Verbose, message);

        public void Debug(string message) => CyribexLogging.Write(logger, Product, prefix, LogSeverity.Debug, message);
    }
}
