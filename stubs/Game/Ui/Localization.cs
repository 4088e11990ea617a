// Stand-in for the game's Localization (assembly_valheim): the selected language, words by token, "$token" replacement in text, and a cache of localized strings.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public partial class Localization
{
    static Localization m_instance;

    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);
    readonly LRUCache<string> m_cache = new LRUCache<string>(500);
    string m_language = "English";

    static readonly Regex s_tokens = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);

    /// <summary>Raised after a language is set up (the mod library adds its words here).</summary>
    public static event Action<Localization, string> OnLanguageChange;

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
                Initialize();
            return m_instance;
        }
    }

    public static void Initialize()
    {
        if (m_instance != null)
            return;
        m_instance = new Localization();
        m_instance.SetupLanguage("English");
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Switches to a language: the words of the old language are dropped and the language's own are added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
        m_translations.Clear();
        m_cache.EvictAll();
        // The stub's language has only these four words, whatever language is asked for, unlike
        // the game, which fills the chosen language's words from its localization table.
        AddWord("menu_yes", "Yes");
        AddWord("menu_no", "No");
        AddWord("msg_skillup", "Skill improved");
        AddWord("msg_skills_lowered", "Skills lowered");
        OnLanguageChange?.Invoke(this, m_language);
        return true;
    }

    public void AddWord(string key, string text)
    {
        if (key == null)
            return;
        m_translations[key.StartsWith("$") ? key.Substring(1) : key] = text ?? "";
        m_cache.EvictAll();
    }

    public bool TryTranslate(string word, out string translated)
    {
        if (word != null && word.StartsWith("$"))
            word = word.Substring(1);
        return m_translations.TryGetValue(word ?? "", out translated);
    }

    /// <summary>The word for a token (without "$"), or "[token]" when unknown.</summary>
    public string Translate(string word)
    {
        if (string.IsNullOrEmpty(word))
            return "";
        return TryTranslate(word, out string translated) ? translated : "[" + word.TrimStart('$') + "]";
    }

    /// <summary>Replaces every "$token" in the text with its word.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? "";
        if (m_cache.TryGet(text, out string cached))
            return cached;
        string result = s_tokens.Replace(text, m => Translate(m.Value.Substring(1)));
        m_cache.Put(text, result);
        return result;
    }
}

/// <summary>A least-recently-used cache of strings by key.</summary>
public partial class LRUCache<T>
{
    readonly int m_capacity;
    readonly Dictionary<string, LinkedListNode<(string key, T value)>> m_map = new Dictionary<string, LinkedListNode<(string key, T value)>>();
    readonly LinkedList<(string key, T value)> m_order = new LinkedList<(string key, T value)>();

    public LRUCache(int capacity)
    {
        m_capacity = Math.Max(1, capacity);
    }

    public int Count => m_map.Count;

    public bool TryGet(string key, out T value)
    {
        if (m_map.TryGetValue(key, out LinkedListNode<(string key, T value)> node))
        {
            m_order.Remove(node);
            m_order.AddFirst(node);
            value = node.Value.value;
            return true;
        }
        value = default;
        return false;
    }

    public void Put(string key, T value)
    {
        if (m_map.TryGetValue(key, out LinkedListNode<(string key, T value)> node))
            m_order.Remove(node);
        node = new LinkedListNode<(string key, T value)>((key, value));
        m_order.AddFirst(node);
        m_map[key] = node;
        while (m_map.Count > m_capacity)
        {
            LinkedListNode<(string key, T value)> last = m_order.Last;
            m_order.RemoveLast();
            m_map.Remove(last.Value.key);
        }
    }

    public void EvictAll()
    {
        m_map.Clear();
        m_order.Clear();
    }
}
