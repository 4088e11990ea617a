/*
 * Compares and splits file paths using Windows or Unix rules, chosen per call or from the running
 * OS. Trailing separators are trimmed down to the path's root. Case is ignored only on Windows.
 * Windows paths are canonicalized to backslashes before comparison.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Runtime.InteropServices;

public static class PortablePaths
{
    /// <summary>
    /// Evaluated once, when the type is initialized.
    /// </summary>
    public static PathPlatform Current { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)?PathPlatform.Windows:PathPlatform.Unix;
    public static bool IgnoresCase(PathPlatform platform)=>Known(platform)==PathPlatform.Windows;
    public static StringComparison Comparison(PathPlatform platform)=>IgnoresCase(platform)?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal;
    public static StringComparison Comparison()=>Comparison(Current);
    public static string TrimEnd(string path,PathPlatform platform)
    {
        if(string.IsNullOrEmpty(path)) return "";
        int stop=RootLength(path,platform),end=path.Length;
        while(end>stop&&IsSeparator(path[end-1],platform)) end--;
        // A Windows path made only of separators has root length 0 and trims to nothing, so its
        // first character is kept. For example, two backslashes give a single backslash.
        return end==0 ? path.Substring(0,1) : path.Substring(0,end);
    }
    public static string TrimEnd(string path)=>TrimEnd(path,Current);
    /// <summary>
    /// Null or empty inputs are never the same. On Windows, "C:/a/" and "c:\A" both canonicalize to
    /// a drive path with backslashes and then match ignoring case.
    /// </summary>
    public static bool Same(string? a,string? b,PathPlatform platform)=>!string.IsNullOrEmpty(a)&&!string.IsNullOrEmpty(b)&&string.Equals(Canonical(a!,platform),Canonical(b!,platform),Comparison(platform));
    public static bool Same(string? a,string? b)=>Same(a,b,Current);
    public static string Leaf(string path,PathPlatform platform)
    {
        string p=TrimEnd(path,platform);
        // A bare root such as "C:\" or "/" has no leaf and gives an empty string.
        if(p.Length==0||p.Length<=RootLength(p,platform)) return "";
        for(int i=p.Length-1;i>=0;i--) if(IsSeparator(p[i],platform)) return p.Substring(i+1);
        return p;
    }
    public static string Leaf(string path)=>Leaf(path,Current);
    public static bool LeafIs(string path,string? name,PathPlatform platform)=>!string.IsNullOrEmpty(name)&&string.Equals(Leaf(path,platform),name,Comparison(platform));
    public static bool LeafIs(string path,string? name)=>LeafIs(path,name,Current);
    private static string Canonical(string path,PathPlatform platform)
    {
        var p=TrimEnd(path,platform);
        return platform==PathPlatform.Windows ? p.Replace('/','\\') : p;
    }
    private static bool IsSeparator(char c,PathPlatform platform)=>c=='/'||(platform==PathPlatform.Windows&&c=='\\');
    /// <summary>
    /// Unix roots are a single leading slash. On Windows, "C:\x" gives 3 and "C:x" gives 2. "\x"
    /// gives 1, but a leading double separator gives 0.
    /// </summary>
    private static int RootLength(string p,PathPlatform platform)
    {
        if(Known(platform)==PathPlatform.Unix) return p.Length>0&&p[0]=='/'?1:0;
        if(p.Length>=3&&char.IsLetter(p[0])&&p[1]==':'&&IsSeparator(p[2],platform)) return 3;
        if(p.Length>=2&&char.IsLetter(p[0])&&p[1]==':') return 2;
        if(p.Length>0&&IsSeparator(p[0],platform)&&(p.Length==1||!IsSeparator(p[1],platform))) return 1;
        return 0;
    }
    private static PathPlatform Known(PathPlatform platform){if(!Enum.IsDefined(typeof(PathPlatform),platform))throw new ArgumentException("Unknown path platform.",nameof(platform));return platform;}
}
