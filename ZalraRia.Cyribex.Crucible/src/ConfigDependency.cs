/*
 * Pairs an enabled check with a reason text and an optional visibility check, all held as
 * delegates, so each is computed when invoked rather than at construction.
 */
using System;

namespace ZalraRia.Cyribex.Crucible;

public sealed class ConfigDependency
{
        public ConfigDependency(Func<bool> enabled, Func<string> reason, Func<bool>? visible = null)
        {
                Enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
                Reason = reason ?? throw new ArgumentNullException(nameof(reason));
                // Unlike the other two, visible may stay null, meaning no visibility check was
                // supplied.
                Visible = visible;
        }

        public Func<bool> Enabled { get; }

        public Func<bool>? Visible { get; }

        public Func<string> Reason { get; }
}
