using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// One panel as declared to the registry.
    /// </summary>
    public sealed class KitPanelRegistration
    {
        /// <summary>
        /// What Place last received and whether it was shown; Apply and Hidden use these to call
        /// the hooks only when something changes.
        /// </summary>
        internal KitRect LastRect;
        internal bool LastShown;

        internal KitPanelRegistration(
            string id,
            KitRegion region,
            int order,
            Func<KitVector> size,
            Action<KitRect> place,
            Func<bool> visible,
            Action hide)
        {
            Id = id;
            Region = region;
            Order = order;
            Size = size;
            Place = place;
            Visible = visible;
            Hide = hide;
        }

        /// <summary>A stable identity, also used for ordering ties.</summary>
        public string Id { get; }

        /// <summary>The band the panel belongs in.</summary>
        public KitRegion Region { get; }

        /// <summary>Ascending within a region. Ties fall back to <see cref="Id"/>.</summary>
        public int Order { get; }

        /// <summary>The panel's natural size in canvas units at full scale.</summary>
        public Func<KitVector> Size { get; }

        /// <summary>Receives its rect once a plan places it.</summary>
        public Action<KitRect> Place { get; }

        /// <summary>Visibility as the caller sees it. A registration that reports false
        /// is left out of the layout; null counts as visible.</summary>
        public Func<bool> Visible { get; }

        /// <summary>Collapses the panel. Called once when a panel that was placed stops
        /// being shown.</summary>
        public Action Hide { get; }
    }

    /// <summary>
    /// The owner of the shared screen layout: panels registered against a band, and
    /// a plan that places all of them.
    /// </summary>
    public sealed class KitScreenRegistry
    {
        /// <summary>
        /// Every defined region in enum order; a region's index here is its index into sorted.
        /// </summary>
        private static readonly KitRegion[] Regions =
            (KitRegion[])Enum.GetValues(typeof(KitRegion));

        private static readonly Comparison<KitPanelRegistration> ByOrder = (a, b) =>
        {
            int compare = a.Order.CompareTo(b.Order);

            // Ordinal id comparison breaks ties, so the order does not depend on culture or on
            // dictionary order.
            return compare != 0 ? compare : string.CompareOrdinal(a.Id, b.Id);
        };

        private readonly object gate = new object();
        private readonly Dictionary<string, KitPanelRegistration> panels =
            new Dictionary<string, KitPanelRegistration>(StringComparer.Ordinal);

        private readonly Dictionary<KitRegion, KitVector> reported =
            new Dictionary<KitRegion, KitVector>();

        // The sorted order is rebuilt only when a panel registers or is removed.
        private readonly List<KitPanelRegistration>[] sorted = new List<KitPanelRegistration>[Regions.Length];
        /// <summary>
        /// Counts registrations and removals; sorted is reused only while sortedAt still matches
        /// it.
        /// </summary>
        private int changes;
        private int sortedAt = -1;

        private sealed class Work
        {
            public readonly List<KitDockSlot> All = new List<KitDockSlot>();
            public readonly List<KitDockSlot> Slots = new List<KitDockSlot>();
            public readonly List<KitDockItem> Items = new List<KitDockItem>();
            public readonly List<KitPanelRegistration> Shown = new List<KitPanelRegistration>();
            public readonly List<KitPanelRegistration> Hidden = new List<KitPanelRegistration>();
        }

        private readonly Work work = new Work();
        /// <summary>
        /// Set only around the outermost Apply call; it is not under the lock.
        /// </summary>
        private bool applying;

        /// <summary>The gap between the inventory and the columns to its right, handed
        /// to every input this builds. Negative means the side gap is used.</summary>
        public float InventoryGap { get; set; } = -1f;

        /// <summary>How many times a panel's own hook threw while the layout was being
        /// driven. A panel's fault stops here instead of propagating out of
        /// <see cref="Apply"/>, and the rest of the screen is still placed.</summary>
        public int Failures { get; private set; }

        /// <summary>The last fault counted in <see cref="Failures"/>, or empty.</summary>
        public string LastError { get; private set; } = "";

        /// <summary>Registers a panel for placement.</summary>
        /// <remarks>
        /// A re-registration under the same id replaces the old one, which is what lets
        /// a panel rebuild itself without leaving a stale entry behind. Disposing the
        /// returned handle removes it again; a handle whose id was since taken by a
        /// different panel leaves that panel alone.
        /// </remarks>
        public IDisposable Register(
            string id,
            KitRegion region,
            int order,
            Func<KitVector> size,
            Action<KitRect> place,
            Func<bool> visible,
            Action hide)
        {
            // A blank id is rejected because ids are the dictionary key and the tie-breaker.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("A panel needs an id.", nameof(id));
            }

            if (!Enum.IsDefined(typeof(KitRegion), region))
            {
                throw new ArgumentOutOfRangeException(nameof(region));
            }

            if (size == null)
            {
                throw new ArgumentNullException(nameof(size));
            }

            if (place == null)
            {
                throw new ArgumentNullException(nameof(place));
            }

            KitPanelRegistration registration = new KitPanelRegistration(
                id, region, order, size, place, visible, hide);

            lock (gate)
            {
                // Replaces any earlier registration with the same id; the replaced one's handle
                // then no longer removes anything.
                panels[id] = registration;
                changes++;
            }

            return new Handle(this, registration);
        }

        /// <summary>The panels in one region in deterministic placement order, as a
        /// new list.</summary>
        public IReadOnlyList<KitPanelRegistration> Panels(KitRegion region)
        {
            List<KitPanelRegistration> result = new List<KitPanelRegistration>();

            lock (gate)
            {
                foreach (KitPanelRegistration panel in panels.Values)
                {
                    if (panel.Region == region)
                    {
                        result.Add(panel);
                    }
                }
            }

            // Sorted outside the lock, since the result is a private list.
            result.Sort(ByOrder);

            return result;
        }

        private List<KitPanelRegistration> Sorted(int index)
        {
            lock (gate)
            {
                if (sortedAt != changes)
                {
                    // Any change invalidates every region's sorted list at once; the lists are
                    // rebuilt on demand per region.
                    Array.Clear(sorted, 0, sorted.Length);
                    sortedAt = changes;
                }

                List<KitPanelRegistration> cached = sorted[index];

                if (cached != null)
                {
                    return cached;
                }

                // The cached list is handed back to the caller directly; Apply only reads it.
                return sorted[index] = (List<KitPanelRegistration>)Panels(Regions[index]);
            }
        }

        /// <summary>
        /// Records how much room a region actually fills, measured from the rects its
        /// content occupies rather than from anything the region was asked for.
        /// </summary>
        /// <remarks>
        /// A non-finite or negative size is ignored.
        /// </remarks>
        public void Report(KitRegion region, KitVector size)
        {
            // Zero passes here and is stored, but TryReported and the status and equipment reads
            // treat zero size as absent.
            if (!KitMapRules.Finite(size) || size.X < 0f || size.Y < 0f)
            {
                return;
            }

            lock (gate)
            {
                reported[region] = size;
            }
        }

        /// <summary>What a region actually occupies, or false when it has not been
        /// reported. A zero report reads as nothing.</summary>
        public bool TryReported(KitRegion region, out KitVector size)
        {
            lock (gate)
            {
                // A region counts as reported only with both sides positive; size is still set to
                // whatever was stored.
                return reported.TryGetValue(region, out size) && size.X > 0f && size.Y > 0f;
            }
        }

        /// <summary>Builds a placement input from what the real columns report.</summary>
        /// <remarks>
        /// The status column and the equipment rows count as absent until they report.
        /// The crafting panel and the header keep the input's defaults until they report
        /// a positive size.
        /// </remarks>
        public KitScreenInput Input(float canvasWidth, float canvasHeight, KitVector inventory)
        {
            KitScreenInput input = new KitScreenInput
            {
                CanvasWidth = canvasWidth,
                CanvasHeight = canvasHeight,
                Inventory = inventory,
                StatusWidth = 0f,
                StatusHeight = 0f,
                Equipment = KitVector.Zero,
                InventoryGap = InventoryGap
            };

            lock (gate)
            {
                // A zero report is copied as is, and the planner then treats that column as
                // absent.
                if (reported.TryGetValue(KitRegion.Status, out KitVector status))
                {
                    input.StatusWidth = status.X;
                    input.StatusHeight = status.Y;
                }

                if (reported.TryGetValue(KitRegion.Equipment, out KitVector equipment))
                {
                    input.Equipment = equipment;
                }

                // Crafting and header reports count only when positive; otherwise the input's
                // defaults stay in place.
                if (reported.TryGetValue(KitRegion.Crafting, out KitVector crafting) && crafting.X > 0f)
                {
                    input.Crafting = crafting;
                }

                if (reported.TryGetValue(KitRegion.Header, out KitVector header) && header.Y > 0f)
                {
                    input.HeaderHeight = header.Y;
                }
            }

            return input;
        }

        /// <summary>Places every registered panel for the given plan, returning what
        /// each one was given so a caller can animate toward it. Each region's panels
        /// are flowed into that region's rect.</summary>
        /// <remarks>
        /// A re-entrant call, made from inside a panel's own hook, works on fresh
        /// buffers so the outer call's lists are left intact.
        /// </remarks>
        public IReadOnlyList<KitDockSlot> Apply(KitScreenPlan plan)
        {
            if (applying)
            {
                // A nested call gets fresh buffers; its result is a new list, while the outer call
                // returns the shared one that the next Apply overwrites.
                return Apply(plan, new Work());
            }

            applying = true;

            try
            {
                return Apply(plan, work);
            }
            finally
            {
                applying = false;
            }
        }

        private IReadOnlyList<KitDockSlot> Apply(KitScreenPlan plan, Work buffers)
        {
            List<KitDockSlot> all = buffers.All;
            all.Clear();

            for (int r = 0; r < Regions.Length; r++)
            {
                KitRegion region = Regions[r];

                List<KitPanelRegistration> list = Sorted(r);

                if (list.Count == 0)
                {
                    continue;
                }

                List<KitDockItem> items = buffers.Items;
                List<KitPanelRegistration> shownNow = buffers.Shown;
                List<KitPanelRegistration> hiddenNow = buffers.Hidden;

                items.Clear();
                shownNow.Clear();
                hiddenNow.Clear();

                // A visibility or size hook that throws is that one panel's fault, not
                // the screen's: the panel drops out of this layout and is counted, and
                // the rest of the screen is still placed.
                for (int i = 0; i < list.Count; i++)
                {
                    KitPanelRegistration panel = list[i];

                    KitVector size = KitVector.Zero;
                    bool show;

                    try
                    {
                        // A null Visible hook counts as visible; Size is only asked for panels
                        // that are shown.
                        show = panel.Visible == null || panel.Visible();

                        if (show)
                        {
                            size = panel.Size();
                        }
                    }
                    catch (Exception error)
                    {
                        Fail(error);
                        show = false;
                    }

                    if (!show)
                    {
                        hiddenNow.Add(panel);
                        // A hidden panel still gets a slot in the result, with an empty rect at
                        // the origin.
                        all.Add(new KitDockSlot(panel.Id, new KitRect(0f, 0f, 0f, 0f), false));
                        continue;
                    }

                    items.Add(new KitDockItem(panel.Id, size));
                    shownNow.Add(panel);
                }

                List<KitDockSlot> slots = buffers.Slots;

                // Items and shownNow are built in step, so slot i always belongs to shownNow[i].
                KitDock.Flow(plan.Rect(region), items, KitScreenRules.DefaultGap, slots);

                for (int i = 0; i < slots.Count; i++)
                {
                    all.Add(slots[i]);
                    KitPanelRegistration panel = shownNow[i];

                    try
                    {
                        if (slots[i].Shown)
                        {
                            // Place is called only when the rect changes or the panel comes back,
                            // so a panel standing still is not placed again every frame.
                            if (!panel.LastShown || panel.LastRect != slots[i].Rect)
                            {
                                panel.LastRect = slots[i].Rect;
                                panel.LastShown = true;

                                panel.Place(slots[i].Rect);
                            }
                        }
                        else
                        {
                            // A panel that the dock could not fit is hidden like an invisible one;
                            // Hidden ignores panels that were not shown.
                            Hidden(panel);
                        }
                    }
                    catch (Exception error)
                    {
                        Fail(error);
                    }
                }

                // Hidden panels are collapsed after the shown ones are placed.
                for (int i = 0; i < hiddenNow.Count; i++)
                {
                    try
                    {
                        Hidden(hiddenNow[i]);
                    }
                    catch (Exception error)
                    {
                        Fail(error);
                    }
                }
            }

            return all;
        }

        /// <summary>
        /// Hides every registered panel that is currently shown, for a host that has
        /// stopped laying out the screen.
        /// </summary>
        public void HideAll()
        {
            KitPanelRegistration[] all;

            lock (gate)
            {
                all = new KitPanelRegistration[panels.Count];

                // Copied under the lock and hidden outside it, so a Hide hook can register or
                // dispose without deadlocking.
                panels.Values.CopyTo(all, 0);
            }

            for (int i = 0; i < all.Length; i++)
            {
                try
                {
                    Hidden(all[i]);
                }
                catch (Exception error)
                {
                    Fail(error);
                }
            }
        }

        private static void Hidden(KitPanelRegistration panel)
        {
            // Hide is called only on the transition from shown, so repeated hiding calls it at
            // most once.
            if (!panel.LastShown)
            {
                return;
            }

            // Cleared before the hook runs, so a hook that throws is not called again on the next
            // pass.
            panel.LastShown = false;
            panel.Hide?.Invoke();
        }

        private void Fail(Exception error)
        {
            // Not under the lock; Failures counts every hook fault, and LastError keeps only the
            // latest.
            Failures++;
            LastError = error.GetType().Name + ": " + error.Message;
        }

        private sealed class Handle : IDisposable
        {
            private readonly KitScreenRegistry owner;
            private readonly KitPanelRegistration registration;

            public Handle(KitScreenRegistry owner, KitPanelRegistration registration)
            {
                this.owner = owner;
                this.registration = registration;
            }

            public void Dispose()
            {
                lock (owner.gate)
                {
                    // Removes only the exact registration this handle made, so disposing an old
                    // handle after a re-registration leaves the newer panel alone.
                    if (owner.panels.TryGetValue(registration.Id, out KitPanelRegistration current)
                        && ReferenceEquals(current, registration))
                    {
                        owner.panels.Remove(registration.Id);
                        owner.changes++;
                    }
                }
            }
        }
    }
}
