/*
 * A second mod, loaded by the Crucible tests, exercises Crucible's public services from outside.
 * Awake registers the product first, because the capability hangs off the returned registration.
 * The world setting, shortcut, step-aside declaration and font choice then follow. Update counts
 * shortcut presses, Rename lazily builds and focuses a text field, and OnDestroy releases what
 * Awake created. ItemStock holds amounts for pending reservations, so reading availability and
 * reserving always agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

/// <summary>
/// Another mod, as the Crucible tests load it after the start: a product with a world setting
/// (<see cref="WorldKey"/>, backed by its [World] Weather entry), a hotkey ([Hotkeys] Toggle, Ctrl+K) counted in
/// Update, a rename box with a text field, the text font it picks at load (logged), a step-aside for
/// <see cref="CrucibleLocalSourcePlugin"/>, and an item stock served to other mods as an <see cref="IResourceProvider"/>.
/// </summary>
[BepInPlugin(Guid, ProductName, "1.0.0")]
[BepInDependency(CruciblePlugin.Guid)]
public sealed class CrucibleLocalTestPlugin : BaseUnityPlugin
{
    public const string Guid = "cyribex.tests.local";
    public const string ProductName = "Local Test";
    public const string WorldKey = "mw.localtest.weather";
    /// <summary>
    /// Evaluates to "cyribex.tests.local.stock", so the capability id is scoped under the mod's
    /// Guid.
    /// </summary>
    public const string StockCapability = Guid + ".stock";

    public WorldSettingBinding Weather { get; private set; }
    public int Toggled { get; private set; }
    public Font TextFont { get; private set; }
    /// <summary>
    /// Starts with 10 Wood, which the stock's reservations are measured against.
    /// </summary>
    public ItemStock Stock { get; } = new(("Wood", 10));

    private ProductRegistration product;
    private ConfigEntry<KeyboardShortcut> toggle;
    private TMP_InputField renameField;

    private void Awake()
    {
        product = CruciblePlugin.Services.Register(new ProductMetadata(Guid, ProductName, new Version(1, 0),
            new Version(0, 1), new Version(0, 1), MultiplayerPolicy.RequiredOnAllPeers));
        // The entry is bound as ServerAuthoritative before it is handed to the world-setting
        // registration, which reads and writes it.
        var weather = CyribexConfig.Bind(Config, "World", "Weather", "clear", "The world's weather.", ConfigScope.ServerAuthoritative);
        // The normaliser turns blank or whitespace text into null and otherwise trims and
        // lowercases it, so " Storm " is stored as "storm".
        Weather = CyribexWorldSettings.Register(Guid, WorldKey, weather,
            text => string.IsNullOrWhiteSpace(text) ? null : text.Trim().ToLowerInvariant());
        toggle = Config.Bind("Hotkeys", "Toggle", new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl), "Toggles the panel.");
        CyribexStepAside.Declare(Guid, ProductName, new[] { new SourceMod(CrucibleLocalSourcePlugin.Guid, CrucibleLocalSourcePlugin.Name) });
        product.AddCapability<IResourceProvider>(StockCapability, new Version(1, 0), Stock);
        TextFont = CyribexFonts.For(CyribexTranslations.GameLanguage());
        // Unity's implicit bool on a Font is false when it is null, so the log reads "none" when
        // no font was found.
        Logger.LogInfo("text font: " + (TextFont ? TextFont.name : "none"));
    }

    private void Update()
    {
        if (CyribexInput.Pressed(toggle))
            Toggled++;
    }

    /// <summary>Opens the rename box with its text field focused, or closes it.</summary>
    public void Rename(bool open)
    {
        // The box and its TextMeshPro text child are built only on the first call and reused
        // afterwards. The input field needs its textComponent before it can be activated.
        if (renameField == null)
        {
            var box = new GameObject("LocalTestRename", typeof(RectTransform));
            renameField = box.AddComponent<TMP_InputField>();
            var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            // Passing false keeps the child's local transform instead of preserving its world
            // position.
            text.transform.SetParent(box.transform, false);
            renameField.textComponent = text.GetComponent<TextMeshProUGUI>();
        }
        if (open)
            renameField.ActivateInputField();
        else
            renameField.DeactivateInputField(true);
    }

    private void OnDestroy()
    {
        // The rename box is a standalone GameObject, so it is destroyed here with the mod.
        // Otherwise it would outlive the plugin.
        if (renameField != null)
            Destroy(renameField.gameObject);
        // The null checks cover an Awake that threw before these were assigned.
        Weather?.Dispose();
        product?.Dispose();
    }
}

/// <summary>The mod <see cref="CrucibleLocalTestPlugin"/> steps aside for.</summary>
[BepInPlugin(Guid, Name, "1.0.0")]
public sealed class CrucibleLocalSourcePlugin : BaseUnityPlugin
{
    public const string Guid = "cyribex.tests.localsource";
    public const string Name = "Local Source";
}

/// <summary>Items in stock; a reservation holds amounts until it is committed (taken out) or rolled back.</summary>
public sealed class ItemStock : IResourceProvider
{
    /// <summary>
    /// Item ids are matched case-sensitively. The reservations never change this table; only Commit
    /// subtracts from it.
    /// </summary>
    private readonly Dictionary<string, int> items = new(StringComparer.Ordinal);
    private readonly List<Hold> holds = new();

    /// <summary>
    /// A later pair with the same item id overwrites an earlier one instead of adding to it.
    /// </summary>
    public ItemStock(params (string item, int amount)[] stock)
    {
        foreach ((string item, int amount) in stock)
            items[item] = amount;
    }

    /// <summary>
    /// Computes the stock count minus every open hold on that item; an unknown id counts as 0. For
    /// example, 10 Wood with a hold of 4 gives 6. The context is not used.
    /// </summary>
    public int GetAvailable(ResourceContext context, string itemId) =>
        items.GetValueOrDefault(itemId) - holds.SelectMany(h => h.Costs).Where(c => c.ItemId == itemId).Sum(c => c.Amount);

    public bool TryReserve(ResourceContext context, IReadOnlyList<ResourceCost> costs, out IResourceReservation reservation)
    {
        reservation = null;
        // Costs are summed per item before the check, so Wood 4 and Wood 7 in one request need 11
        // and are refused against 10. In that case nothing is held and reservation stays null.
        if (costs.GroupBy(c => c.ItemId).Any(g => g.Sum(c => c.Amount) > GetAvailable(context, g.Key)))
            return false;
        // The costs are copied into an array, so later changes to the caller's list do not alter
        // what is held.
        var hold = new Hold(this, costs.ToArray());
        holds.Add(hold);
        reservation = hold;
        return true;
    }

    private sealed class Hold : IResourceReservation
    {
        private readonly ItemStock stock;
        public readonly ResourceCost[] Costs;
        public ReservationState State { get; private set; } = ReservationState.Reserved;

        public Hold(ItemStock stock, ResourceCost[] costs)
        {
            this.stock = stock;
            Costs = costs;
        }

        /// <summary>
        /// Commit subtracts the held amounts from stock and drops the hold, so availability stays
        /// the same. With 10 Wood and a hold of 4 it reads 6 both before and after. Committing
        /// twice, or after a rollback, throws.
        /// </summary>
        public void Commit()
        {
            if (State != ReservationState.Reserved)
                throw new InvalidOperationException("The reservation is " + State + ".");
            foreach (ResourceCost cost in Costs)
                stock.items[cost.ItemId] -= cost.Amount;
            End(ReservationState.Committed);
        }

        /// <summary>
        /// Only a reserved hold is released. A repeated rollback, or one after commit, does
        /// nothing.
        /// </summary>
        public void Rollback()
        {
            if (State == ReservationState.Reserved)
                End(ReservationState.RolledBack);
        }

        /// <summary>
        /// Disposing rolls back, so an uncommitted reservation in a using block frees its amounts,
        /// while a committed one is left as is.
        /// </summary>
        public void Dispose() => Rollback();

        /// <summary>
        /// Setting the final state and leaving the holds list together is what ends the hold's
        /// effect on GetAvailable.
        /// </summary>
        private void End(ReservationState state)
        {
            State = state;
            stock.holds.Remove(this);
        }
    }
}
