namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Outcome of ensuring an instance identity: its status and the token, if any.</summary>
    public sealed class InstanceIdentityResult
    {
        public InstanceIdentityStatus Status { get; }
        public InstanceToken? Token { get; }

        internal InstanceIdentityResult(InstanceIdentityStatus status, InstanceToken? token)
        {
            // Token is null for every status except Existing and Assigned.
            Status = status;
            Token = token;
        }

        /// <summary>True when a token is present.</summary>
        public bool HasToken { get { return Token.HasValue; } }
    }
}
