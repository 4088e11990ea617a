using System;
using System.Globalization;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>The notice shown when one module of a product steps aside for another mod.</summary>
internal static class ModuleStepAsideText
{
    /// <summary>
    /// The product's own text under the step-aside's text key, in <paramref name="language"/>,
    /// when it has one; it may use {0} for the product name, {1} for the module and {2} for the
    /// other mod. Without translations, a text key or a text under that key, or when the text
    /// does not format, the English line is used.
    /// </summary>
    internal static string Notice(ModuleStepAside aside, string productName, ProductTranslations translations, string language)
    {
        if (aside == null) throw new ArgumentNullException(nameof(aside));
        string product = string.IsNullOrWhiteSpace(productName) ? aside.ProductId : productName;
        if (translations != null && !string.IsNullOrWhiteSpace(aside.TextKey))
        {
            try
            {
                string text = translations.Text(aside.TextKey, language);
                // Text returns the key itself when no table has it.
                if (!string.Equals(text, aside.TextKey, StringComparison.Ordinal))
                    return string.Format(CultureInfo.InvariantCulture, text, product, aside.ModuleId, aside.Source.Name);
            }
            catch (FormatException)
            {
            }
        }
        return product + ": " + aside.ModuleId + " steps aside because " + aside.Source.Name + " is installed.";
    }
}
