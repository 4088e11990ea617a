namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>The screen corner the stacked notices grow from.</summary>
public enum KitNoticeCorner { TopLeft, TopRight, BottomLeft, BottomRight }
