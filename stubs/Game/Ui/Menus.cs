// Stand-in for the game's start and pause menus (FejdStartup, the Menu parts Crucible UI reads, Settings, Feedback, EULA window) and the small UI helper components (UIGamePad, ButtonTextColor, ButtonImageColor, Localize, Utils.FindChild): panels and buttons as the menus hold them.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GUIFramework;

/// <summary>The start menu: its panels, the character-select controls and the menu buttons.</summary>
public partial class FejdStartup : MonoBehaviour
{
    static FejdStartup m_instance;

    public static FejdStartup instance => m_instance;

    public GameObject m_menuList;
    public GameObject m_characterSelectScreen;
    public GameObject m_startGamePanel;
    public GameObject m_createWorldPanel;
    public GameObject m_serverListPanel;
    public GameObject m_creditsPanel;
    public GameObject m_changeLog;
    public GameObject m_connectionFailedPanel;
    public GameObject m_settingsPopup;
    public GameObject m_cinematicsMenuList;
    public GameObject m_cloudStorageWarningNextSave;
    public GameObject m_newCharacterPanel;
    public RectTransform m_creditsList;
    public ServerOptionsGUI m_serverOptions;
    public ManageSavesMenu m_manageSavesMenu;
    public EulaWindow m_eulaWindow;
    public GameObject m_feedbackPrefab;

    public TMP_Text m_csName;
    public Button m_csLeftButton;
    public Button m_csRightButton;
    public Button m_csStartButton;

    public GameObject m_settingsPrefab;

    Button[] m_menuButtons;
    /// <summary>The characters to choose from (names) and the one shown.</summary>
    public List<string> m_profiles = new List<string>();
    int m_profileIndex;
    GameObject m_settingsInstance;

    void Awake()
    {
        m_instance = this;
        m_menuButtons = m_menuList != null ? m_menuList.GetComponentsInChildren<Button>(true) : new Button[0];
    }

    /// <summary>Start game: the menu list gives way to the character-select screen showing the selected character.</summary>
    public void OnStartGame()
    {
        if (m_menuList != null)
            m_menuList.SetActive(false);
        if (m_characterSelectScreen != null)
            m_characterSelectScreen.SetActive(true);
        ShowCharacter();
    }

    public void OnCharacterLeft()
    {
        m_profileIndex--;
        ShowCharacter();
    }

    public void OnCharacterRight()
    {
        m_profileIndex++;
        ShowCharacter();
    }

    void ShowCharacter()
    {
        if (m_profiles.Count == 0)
            return;
        m_profileIndex = (m_profileIndex % m_profiles.Count + m_profiles.Count) % m_profiles.Count;
        if (m_csName != null)
            m_csName.text = m_profiles[m_profileIndex];
    }

    /// <summary>Start on character select: the start menu closes as the world is entered.</summary>
    public void OnCharacterStart() => gameObject.SetActive(false);

    /// <summary>The settings screen opens (once) from its prefab under the start menu.</summary>
    public void OnSettings()
    {
        if (m_settingsInstance != null || m_settingsPrefab == null)
            return;
        m_settingsInstance = Instantiate(m_settingsPrefab, transform, false);
        m_settingsInstance.SetActive(true);
    }

    /// <summary>Opens the feedback window (a copy of its prefab under the start menu).</summary>
    public void OnOpenFeedback()
    {
        if (m_feedbackPrefab != null && !Feedback.IsVisible())
            Instantiate(m_feedbackPrefab, transform, false).SetActive(true);
    }

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }
}

public partial class ServerOptionsGUI : MonoBehaviour { }

public partial class ManageSavesMenu : MonoBehaviour { }

/// <summary>The licence window: the window object it shows and hides.</summary>
public partial class EulaWindow : MonoBehaviour
{
    public GameObject m_window;
}

/// <summary>The settings screen (the pause menu's and the start menu's).</summary>
public partial class Settings : MonoBehaviour
{
    public static Settings instance { get; private set; }

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>The Back button: the settings screen closes.</summary>
    public void OnBack() => Destroy(gameObject);
}

/// <summary>The pause menu: its root with the button list; its settings button opens the settings screen from its prefab.</summary>
public partial class Menu : MonoBehaviour
{
    public GameObject m_root;
    public Button m_settingsButton;
    public GameObject m_settingsPrefab;
    GameObject m_settingsInstance;

    /// <summary>The Continue button: the menu closes.</summary>
    public void OnClose() => Hide();

    /// <summary>The Settings button: the settings screen opens (once) from its prefab under the menu.</summary>
    public void OnSettings()
    {
        if (m_settingsInstance != null || m_settingsPrefab == null)
            return;
        m_settingsInstance = Instantiate(m_settingsPrefab, transform, false);
        m_settingsInstance.SetActive(true);
    }
}

/// <summary>The feedback window of the start menu: a subject, a text, three categories and a send button.</summary>
public partial class Feedback : MonoBehaviour
{
    static Feedback m_instance;

    public GuiInputField m_subject;
    public GuiInputField m_text;
    public Button m_sendButton;
    public Toggle m_catBug;
    public Toggle m_catFeedback;
    public Toggle m_catIdea;

    public static bool IsVisible() => m_instance != null;

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public void OnBack() => Destroy(gameObject);

    /// <summary>Send: the feedback (category, subject, text) goes to the log and the window closes.</summary>
    public void OnSend()
    {
        string category = m_catBug != null && m_catBug.isOn ? "Bug" : m_catIdea != null && m_catIdea.isOn ? "Idea" : "Feedback";
        Debug.Log("Feedback (" + category + "): " + (m_subject != null ? m_subject.text : "") + " - " + (m_text != null ? m_text.text : ""));
        OnBack();
    }
}

/// <summary>Shows a gamepad button hint next to a control.</summary>
public partial class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

/// <summary>Tints a button's label with its state.</summary>
public partial class ButtonTextColor : MonoBehaviour
{
}

/// <summary>Tints a button's image with its state.</summary>
public partial class ButtonImageColor : MonoBehaviour
{
}

/// <summary>Localizes the text of its object when enabled.</summary>
public partial class Localize : MonoBehaviour
{
    void Awake()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null && Localization.instance != null)
            text.text = Localization.instance.Localize(text.text);
    }
}

public static partial class Utils
{
    /// <summary>Finds a descendant by name, depth first (the transform itself is not matched).</summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        if (aParent == null)
            return null;
        foreach (Transform child in aParent)
        {
            if (child.name == aName)
                return child;
            Transform found = FindChild(child, aName);
            if (found != null)
                return found;
        }
        return null;
    }
}
