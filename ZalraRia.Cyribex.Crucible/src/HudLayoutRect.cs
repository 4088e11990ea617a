namespace ZalraRia.Cyribex.Crucible
{ public static partial class HudLayoutRules
  { /// <summary>
    /// One HUD area in the Y-down space of the layout and of `cyribex.hud.occupied`: (X, Y) is the
    /// top-left corner, so Y + Height is the bottom edge.
    /// </summary>
    public readonly struct Rect
    { public float X {get;} public float Y {get;} public float Width {get;} public float Height {get;}
      public Rect(float x,float y,float width,float height) { X=x; Y=y; Width=width; Height=height; }
    }
  }
}
