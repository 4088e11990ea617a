namespace ZalraRia.Cyribex.Crucible;
public enum SettingTier
{
	Essential,
	Advanced,
	FileOnly
}
/// <summary>
/// The out parameter must be assigned even when the delegate returns false.
/// </summary>
public delegate bool SettingTierSource(string pluginGuid, out string json);
