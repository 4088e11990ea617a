using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The shape of the one static RPC the class rule may be enforced against: Jötunn's
    /// handler for the version data a peer sends, named by type and method.
    /// </summary>
    public static class PeerInfoGateTarget
    {
        /// <summary>
        /// The type and method are matched by name string, so any rename on the library's side
        /// makes the target no longer found.
        /// </summary>
        public const string JotunnType = "Jotunn.Utils.ModCompatibility";
        public const string JotunnMethod = "RPC_Jotunn_ReceiveVersionData";

        /// <summary>True for a static method taking a <c>ZRpc</c> and a <c>ZPackage</c>.</summary>
        public static bool Fits(bool isStatic, IReadOnlyList<string> parameterTypes)
            => isStatic && parameterTypes != null && parameterTypes.Count == 2
               && parameterTypes[0] == "ZRpc" && parameterTypes[1] == "ZPackage";
    }
}
