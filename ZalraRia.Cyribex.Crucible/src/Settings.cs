/*
 * A try-style callback: given pluginGuid, it returns a bool and must assign the out string.
 */
namespace ZalraRia.Cyribex.Crucible;
public delegate bool SettingTierSource(string pluginGuid, out string json);
