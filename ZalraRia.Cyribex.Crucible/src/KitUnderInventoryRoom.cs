using System;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
    // The live room one Under-family feature may claim. The CENTRE and TOP come from the
    // player section, or from the container section when its bottom lies lower; Floor,
    // Left and Right bound the strip.
    public readonly struct KitUnderInventoryRoom : IEquatable<KitUnderInventoryRoom> {
        public float CenterX { get; }
        public float Top { get; }
        public float Floor { get; }
        public float Left { get; }
        public float Right { get; }
        public KitUnderInventoryRoom(float centerX, float top, float floor, float left, float right) {
            CenterX = centerX; Top = top; Floor = floor; Left = left; Right = right;
        }
        // A zero-size container section is ignored and the player section is used.
        public static KitUnderInventoryRoom Under(KitRect player, KitRect? container, float floor,
                                                  float left, float right) {
            // The container section is used only when it has a positive size and its YMin is below
            // the player section's. Otherwise the player section is used.
            KitRect spot = container.HasValue && container.Value.Width > 0f && container.Value.Height > 0f
                           && container.Value.YMin < player.YMin
                ? container.Value : player;
            // The centre is the section's midpoint: XMin 100 with width 300 gives 250. The strip's
            // top is the chosen section's YMin.
            return new KitUnderInventoryRoom(spot.XMin + spot.Width / 2f, spot.YMin, floor, left, right);
        }
        /// <summary>
        /// Every edge must be finite, with a positive width and the top above the floor.
        /// </summary>
        public bool Usable =>
            KitMapRules.Finite(CenterX) && KitMapRules.Finite(Top) && KitMapRules.Finite(Floor) &&
            KitMapRules.Finite(Left) && KitMapRules.Finite(Right) && Right > Left && Top > Floor;
        /// <summary>
        /// Exact float comparison, with no tolerance.
        /// </summary>
        public bool Equals(KitUnderInventoryRoom o) =>
            CenterX == o.CenterX && Top == o.Top && Floor == o.Floor && Left == o.Left && Right == o.Right;
        public override bool Equals(object obj) => obj is KitUnderInventoryRoom o && Equals(o);
        public override int GetHashCode() =>
            CenterX.GetHashCode() ^ Top.GetHashCode() * 397 ^ Floor.GetHashCode() * 7919 ^
            Left.GetHashCode() * 31 ^ Right.GetHashCode() * 17;
    }

    // One Under-family feature's claim on the shared strip. Order is the stack order; Size
    // measures the feature's own content, Place puts its frame into a rect, Visible decides
    // whether the feature claims space at all, and Hide releases the claim.
    public sealed class KitUnderInventoryEntry {
        internal KitRect LastRect;
        internal bool LastShown;
        internal float Frame;
        /// <summary>
        /// Internal, so entries are created only inside this assembly.
        /// </summary>
        internal KitUnderInventoryEntry(string id, int order,
                                      Func<KitVector> size, Action<KitRect> place, Func<bool> visible, Action hide) {
            Id = id; Order = order;
            Size = size;
            Place = place;
            Visible = visible;
            Hide = hide;
        }
        public string Id { get; }
        public int Order { get; }
        public Func<KitVector> Size { get; }
        public Action<KitRect> Place { get; }
        public Func<bool> Visible { get; }
        public Action Hide { get; }
    }
}
