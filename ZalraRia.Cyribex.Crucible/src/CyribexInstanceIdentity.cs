using System;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// CyriBex-side adapter for the bundled instance-identity contract. The store policy is unchanged:
    /// values normally travel with the object after its origin but may be repaired only by the ZDO owner.
    /// </summary>
    public static class CyribexInstanceIdentity
    {
        /// <summary>
        /// Every store wraps the ZDO it was given; a null ZDO is rejected here so the store never
        /// holds one.
        /// </summary>
        public static IInstanceIdentityStore Store(ZDO zdo)
        {
            if (zdo == null) throw new ArgumentNullException(nameof(zdo));
            return new ZdoStore(zdo);
        }

        public static InstanceToken? Read(ZDO zdo, string key) => InstanceIdentity.Read(Store(zdo), key);
        /// <summary>
        /// An absent or invalid view reads as no token rather than throwing, unlike Ensure below.
        /// </summary>
        public static InstanceToken? Read(ZNetView view, string key) => view != null && view.IsValid()
            ? Read(view.GetZDO(), key) : null;

        public static InstanceIdentityResult Ensure(ZDO zdo, string key, bool repairInvalid = false) =>
            InstanceIdentity.Ensure(Store(zdo), key, repairInvalid: repairInvalid);

        public static InstanceIdentityResult Ensure(ZNetView view, string key, bool repairInvalid = false)
        {
            if (view == null || !view.IsValid())
                throw new InvalidOperationException("Instance identity requires a valid ZNetView.");
            return Ensure(view.GetZDO(), key, repairInvalid);
        }

        private sealed class ZdoStore : IInstanceIdentityStore
        {
            private readonly ZDO zdo;
            public ZdoStore(ZDO zdo) { this.zdo = zdo; }
            /// <summary>
            /// Only the ZDO owner may write, so repair and creation depend on who owns the object
            /// right now.
            /// </summary>
            public bool CanWrite => zdo.IsOwner();
            public string Read(string key) => zdo.GetString(key);
            public void Write(string key, string value) => zdo.Set(key, value);
        }
    }
}
