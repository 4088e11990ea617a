/*
 * Immutable title, brand and keybind help text for a UI, validated once at construction.
 */
using System;
namespace ZalraRia.Cyribex.Crucible
{ public sealed class UiDescriptor
  { public string Title {get;} public string Brand {get;} public string KeybindHelp {get;}
    /// <summary>
    /// Title and brand must not be blank. Help text may be empty but not null.
    /// </summary>
    public UiDescriptor(string title,string brand,string keybindHelp) { if(string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(brand) || keybindHelp==null) throw new ArgumentException("Invalid UI descriptor."); Title=title; Brand=brand; KeybindHelp=keybindHelp; }
  }
}
