using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// What the registry holds at one moment: products, capabilities, UI entries and request counters.
/// </summary>
public sealed class DiagnosticSnapshot
{
    public IReadOnlyList<ProductMetadata> Products { get; }
    public IReadOnlyList<CapabilityMetadata> Capabilities { get; }
    public IReadOnlyList<UiDescriptor> Ui { get; }
    public RequestDiagnostics Requests { get; }

    public DiagnosticSnapshot(IReadOnlyList<ProductMetadata> products, IReadOnlyList<CapabilityMetadata> capabilities,
        IReadOnlyList<UiDescriptor> ui, RequestDiagnostics requests)
    {
        Products = products;
        Capabilities = capabilities;
        Ui = ui;
        Requests = requests;
    }
}
