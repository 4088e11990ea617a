using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Another mod that covers a product's feature: its plugin GUID and display name.</summary>
public sealed class SourceMod
{
    public string Guid { get; }
    public string Name { get; }

    public SourceMod(string guid, string name)
    {
        if (string.IsNullOrWhiteSpace(guid)) throw new ArgumentException("Expected a plugin GUID.", nameof(guid));
        Guid = guid;
        Name = string.IsNullOrWhiteSpace(name) ? guid : name;
    }
}

/// <summary>Whether a product yields, to which loaded mods, and the notice that says so.</summary>
public sealed class StepAsideDecision
{
    public string ProductId { get; }
    public bool Yield => Present.Count > 0;
    public IReadOnlyList<SourceMod> Present { get; }
    public string Notice { get; }

    internal StepAsideDecision(string productId, string productName, IReadOnlyList<SourceMod> present)
    {
        ProductId = productId;
        Present = present;
        Notice = present.Count == 0 ? ""
            : productName + " steps aside because " + string.Join(", ", present.Select(p => p.Name)) + " is installed.";
    }
}

/// <summary>One module of a product that steps aside for another mod while the product runs.</summary>
public sealed class ModuleStepAside
{
    public string ProductId { get; }
    public string ModuleId { get; }
    public SourceMod Source { get; }
    public string TextKey { get; }

    public ModuleStepAside(string productId, string moduleId, SourceMod source, string textKey = null)
    {
        if (string.IsNullOrWhiteSpace(productId)) throw new ArgumentException("Expected a product id.", nameof(productId));
        if (string.IsNullOrWhiteSpace(moduleId)) throw new ArgumentException("Expected a module id.", nameof(moduleId));
        ProductId = productId;
        ModuleId = moduleId;
        Source = source ?? throw new ArgumentNullException(nameof(source));
        TextKey = textKey;
    }
}

/// <summary>A product's step-asides at one moment: the mods it yields to and its yielding modules.</summary>
public sealed class StepAsideReport
{
    public string ProductId { get; }
    public string ProductName { get; }
    public IReadOnlyList<SourceMod> Present { get; }
    public IReadOnlyList<ModuleStepAside> Modules { get; }

    internal StepAsideReport(string productId, string productName, IReadOnlyList<SourceMod> present, IReadOnlyList<ModuleStepAside> modules)
    {
        ProductId = productId;
        ProductName = productName;
        Present = present;
        Modules = modules;
    }
}

/// <summary>
/// Which products yield when another mod that covers their feature is loaded, and which of their
/// modules have stepped aside.
/// </summary>
public sealed class StepAsideRegistry
{
    private sealed class Entry
    {
        public string Name;
        public readonly List<SourceMod> Sources = new();
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Entry> products = new(StringComparer.Ordinal);
    private readonly List<ModuleStepAside> modules = new();

    /// <summary>Adds sources to a product; a source already declared by GUID is kept once.</summary>
    public void Declare(string productId, string productName, IEnumerable<SourceMod> sources)
    {
        if (string.IsNullOrWhiteSpace(productId)) throw new ArgumentException("Expected a product id.", nameof(productId));
        if (sources == null) throw new ArgumentNullException(nameof(sources));
        lock (gate)
        {
            if (!products.TryGetValue(productId, out var entry)) products.Add(productId, entry = new Entry());
            entry.Name = string.IsNullOrWhiteSpace(productName) ? productId : productName;
            foreach (var source in sources)
                if (source != null && !entry.Sources.Any(s => s.Guid == source.Guid)) entry.Sources.Add(source);
        }
    }

    /// <summary>The product yields when any of its declared sources is among the loaded plugins.</summary>
    public StepAsideDecision Decide(string productId, IEnumerable<string> loadedPluginGuids)
    {
        var loaded = new HashSet<string>(loadedPluginGuids ?? Array.Empty<string>(), StringComparer.Ordinal);
        lock (gate)
        {
            if (productId == null || !products.TryGetValue(productId, out var entry))
                return new StepAsideDecision(productId, productId, Array.Empty<SourceMod>());
            return new StepAsideDecision(productId, entry.Name,
                entry.Sources.Where(s => loaded.Contains(s.Guid)).ToArray());
        }
    }

    /// <summary>Records a module's step-aside; a second report for the same module replaces the first.</summary>
    public void ReportModule(ModuleStepAside aside)
    {
        if (aside == null) throw new ArgumentNullException(nameof(aside));
        lock (gate)
        {
            modules.RemoveAll(m => m.ProductId == aside.ProductId && m.ModuleId == aside.ModuleId);
            modules.Add(aside);
        }
    }

    public bool WithdrawModule(string productId, string moduleId)
    {
        lock (gate) return modules.RemoveAll(m => m.ProductId == productId && m.ModuleId == moduleId) > 0;
    }

    public IReadOnlyList<ModuleStepAside> Modules(string productId)
    {
        lock (gate) return modules.Where(m => m.ProductId == productId).ToArray();
    }

    /// <summary>
    /// One report for each product that yields or has a module stepped aside, ordered by id.
    /// <paramref name="productName"/> names registered products; a null answer keeps the declared name.
    /// </summary>
    public IReadOnlyList<StepAsideReport> Reports(IEnumerable<string> loadedPluginGuids, Func<string, string> productName)
    {
        var loaded = loadedPluginGuids?.ToArray() ?? Array.Empty<string>();
        lock (gate)
        {
            var ids = products.Keys.Concat(modules.Select(m => m.ProductId)).Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal);
            var reports = new List<StepAsideReport>();
            foreach (var id in ids)
            {
                var present = Decide(id, loaded).Present;
                var own = modules.Where(m => m.ProductId == id).ToArray();
                if (present.Count == 0 && own.Length == 0) continue;
                string name = productName?.Invoke(id) ?? (products.TryGetValue(id, out var entry) ? entry.Name : id);
                reports.Add(new StepAsideReport(id, name, present, own));
            }
            return reports;
        }
    }
}
