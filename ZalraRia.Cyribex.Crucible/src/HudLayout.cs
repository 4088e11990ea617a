/*
 * Stores where a HUD element should sit, saves that state as a versioned pipe-separated string and
 * reads it back, and turns it into screen coordinates. Resolve uses the normalized X/Y scaled by
 * screen size for placed elements and the node's automatic position for the rest. An element
 * attached to a target is offset from the target's own resolved position, and the recursion is
 * guarded against cycles and deep chains. CanAttach checks a proposed target chain in advance.
 * During resolution an invalid state is replaced with a default rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ZalraRia.Cyribex.Crucible
{ public sealed class HudLayoutState
  { public bool Placed {get;set;} public float X {get;set;} public float Y {get;set;} public float Scale {get;set;} public float Opacity {get;set;}=-1f; public bool Hidden {get;set;} public string Target {get;set;}=""; public HudAttachSide Side {get;set;} public float Gap {get;set;}=8f;
    /// <summary>
    /// MemberwiseClone is a shallow copy, but every property is a value type or an immutable
    /// string, so the copy can be edited without touching the original.
    /// </summary>
    public HudLayoutState Copy() { return (HudLayoutState)MemberwiseClone(); }
  }
  /// <summary>
  /// One element's snapshot: the automatic position is used when the element is not placed, the
  /// size drives attachment offsets and clamping, and an unavailable node cannot serve as a target.
  /// </summary>
  public sealed class HudLayoutNode { public string Key {get;} public HudLayoutState State {get;} public float AutomaticX {get;} public float AutomaticY {get;} public float Width {get;} public float Height {get;} public bool Available {get;}
    public HudLayoutNode(string key,HudLayoutState state,float x,float y,float width,float height,bool available=true) { Key=key; State=state; AutomaticX=x; AutomaticY=y; Width=width; Height=height; Available=available; } }
  public readonly struct HudLayoutPosition
  { public float X {get;} public float Y {get;} public bool Attached {get;} public HudLayoutPosition(float x,float y,bool attached) { X=x; Y=y; Attached=attached; } }
  public static partial class HudLayoutRules
  { static readonly CultureInfo Invariant=CultureInfo.InvariantCulture;
    public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    static float Clamp(float value,float low,float high) { return Math.Max(low,Math.Min(high,value)); }
    /// <summary>
    /// X and Y are screen fractions in [0,1]. Scale must be 0 or between .5 and 3, Opacity must be
    /// -1 or between 0 and 1, Gap must be between 0 and 200, and Target must be non-null with at
    /// most 300 characters.
    /// </summary>
    public static bool Valid(HudLayoutState state) { return state!=null && Finite(state.X) && Finite(state.Y) && state.X>=0f && state.X<=1f && state.Y>=0f && state.Y<=1f && Finite(state.Scale) && (state.Scale==0f || (state.Scale>=.5f && state.Scale<=3f)) && Finite(state.Opacity) && (state.Opacity==-1f || (state.Opacity>=0f && state.Opacity<=1f)) && Finite(state.Gap) && state.Gap>=0f && state.Gap<=200f && Enum.IsDefined(typeof(HudAttachSide),state.Side) && state.Target!=null && state.Target.Length<=300; }
    public static string Encode(HudLayoutState state)
    { if(!Valid(state)) throw new ArgumentException("Invalid HUD layout.");
      // "R" formatting lets floats round-trip exactly, and escaping the target keeps a '|' inside
      // it from splitting the record. For example, placed at .25,.5, scale 1, opacity -1, target
      // "a|b", side 1 and gap 8 gives "1|1|0.25|0.5|1|-1|0|a%7Cb|1|8".
      return string.Join("|",new[]{"1",state.Placed ? "1" : "0",state.X.ToString("R",Invariant),state.Y.ToString("R",Invariant),state.Scale.ToString("R",Invariant),state.Opacity.ToString("R",Invariant),state.Hidden ? "1" : "0",Uri.EscapeDataString(state.Target),((int)state.Side).ToString(Invariant),state.Gap.ToString("R",Invariant)}); }
    /// <summary>
    /// Null or empty text counts as success and yields a default state. Any malformed input returns
    /// false and still leaves a fresh default in state.
    /// </summary>
    public static bool TryDecode(string text,out HudLayoutState state)
    { state=new HudLayoutState(); if(string.IsNullOrEmpty(text)) return true; var fields=text.Split('|');
      // The record needs exactly ten fields, version "1", and the literals "0"/"1" for both flags.
      if(fields.Length!=10 || fields[0]!="1" || (fields[1]!="0" && fields[1]!="1") || (fields[6]!="0" && fields[6]!="1") || !float.TryParse(fields[2],NumberStyles.Float,Invariant,out var x) || !float.TryParse(fields[3],NumberStyles.Float,Invariant,out var y) || !float.TryParse(fields[4],NumberStyles.Float,Invariant,out var scale) || !float.TryParse(fields[5],NumberStyles.Float,Invariant,out var opacity) || !int.TryParse(fields[8],out var side) || !float.TryParse(fields[9],NumberStyles.Float,Invariant,out var gap)) return false;
      // Any exception from unescaping is treated as a decode failure.
      string target;try{target=Uri.UnescapeDataString(fields[7]);}catch{return false;}
      // Re-validating rejects out-of-range numbers and undefined side values, and state is
      // replaced only on success.
      var candidate=new HudLayoutState{Placed=fields[1]=="1",X=x,Y=y,Scale=scale,Opacity=opacity,Hidden=fields[6]=="1",Target=target,Side=(HudAttachSide)side,Gap=gap}; if(!Valid(candidate)) return false; state=candidate; return true; }
    /// <summary>
    /// Follows the chain from target through each placed node's Target. It fails on a repeat
    /// (including own), more than 32 hops, an unregistered key or an invalid state. An unplaced
    /// node ends the chain because Resolve ignores its target.
    /// </summary>
    public static bool CanAttach(string own,string target,IReadOnlyDictionary<string,HudLayoutNode> nodes)
    { var seen=new HashSet<string>(StringComparer.Ordinal){own}; for(int passes=0;!string.IsNullOrEmpty(target);passes++) { if(passes>=32 || !seen.Add(target) || !nodes.TryGetValue(target,out var node) || !Valid(node.State)) return false; target=node.State.Placed ? node.State.Target : ""; }
      return true; }
    /// <summary>
    /// An unknown key throws. A non-finite or negative screen size becomes 0. Whether the chain
    /// succeeded is discarded, and the position is still returned.
    /// </summary>
    public static HudLayoutPosition Resolve(string key,IReadOnlyDictionary<string,HudLayoutNode> nodes,float width,float height)
    { if(!nodes.TryGetValue(key,out var node)) throw new ArgumentException("HUD owner is not registered."); width=Finite(width) ? Math.Max(0f,width) : 0f; height=Finite(height) ? Math.Max(0f,height) : 0f; Resolve(node,nodes,width,height,new HashSet<string>(StringComparer.Ordinal),out var position); return position; }
    /// <summary>
    /// Returns false if any attachment along the chain failed, and position is filled either way.
    /// Example: placed X .25 on width 1920 gives x 480.
    /// </summary>
    static bool Resolve(HudLayoutNode node,IReadOnlyDictionary<string,HudLayoutNode> nodes,float width,float height,HashSet<string> path,out HudLayoutPosition position)
    { var state=Valid(node.State) ? node.State : new HudLayoutState(); float x=state.Placed ? state.X*width : node.AutomaticX,y=state.Placed ? state.Y*height : node.AutomaticY; bool attached=false,safe=true;
      // path holds the keys of the chain currently being resolved: Add fails on a cycle, and the
      // count caps depth at 32.
      if(state.Placed && state.Target.Length>0)
      { safe=path.Count<32 && path.Add(node.Key);
        // The target must exist and be Available, and it must not be hidden; a null state counts
        // as visible.
        if(safe)
        { safe=nodes.TryGetValue(state.Target,out var target) && target.Available && (target.State==null || !target.State.Hidden);
          // The anchor is the target's own clamped position, so a failure further up the chain
          // fails this node too.
          if(safe && target!=null) { safe=Resolve(target,nodes,width,height,path,out var anchor);
            // Example: anchor x 100, target width 50, gap 8 gives x 158 for Right. Left with a
            // node width of 40 gives 100-48=52.
            if(safe) { x=anchor.X;y=anchor.Y; switch(state.Side)
                { case HudAttachSide.Right:x+=target.Width+state.Gap;break;
                  case HudAttachSide.Below:y+=target.Height+state.Gap;break;
                  case HudAttachSide.Left:x-=node.Width+state.Gap;break;
                  case HudAttachSide.Above:y-=node.Height+state.Gap;break; }
              attached=true; } }
        // Popping the key keeps path limited to the current chain.
        path.Remove(node.Key);
        }
      }
      // Non-finite results, such as an infinite automatic position, fall back to 0.
      if(!Finite(x)) x=0f; if(!Finite(y)) y=0f;
      // Clamping applies only when the element is placed or scaled, and it keeps the element fully
      // on screen. Width 1920 with a node 200 wide limits x to [0,1720]; a node wider than the
      // screen gets x 0.
      if(state.Placed || state.Scale>0f)
      { x=Clamp(x,0f,Math.Max(0f,width-Math.Max(0f,Finite(node.Width) ? node.Width : 0f))); y=Clamp(y,0f,Math.Max(0f,height-Math.Max(0f,Finite(node.Height) ? node.Height : 0f))); }
      position=new HudLayoutPosition(x,y,attached); return safe; }
  }
}
