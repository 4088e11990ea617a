/*
 * Contract for supplying per-language presentation text for the config entries it reports it
 * supports, tied to a product id.
 */
using System.Resources;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    internal interface IConfigPresentation
    {
        string ProductId { get; }
        bool Supports(ConfigEntryBase entry);
        ConfigPresentationText Resolve(ConfigEntryBase entry, string language);
    }
}
