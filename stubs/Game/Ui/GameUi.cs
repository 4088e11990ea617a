// Stand-in for the game's HUD messages, UI state queries and input wrapper (assembly_valheim): MessageHud shows its messages (the top-left queue in its row, the centre text) and answers the routed "ShowMessage", the menus report whether they are open, ZInput reads keys and named buttons from the engine's Input.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public partial class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    static MessageHud m_instance;

    /// <summary>Top-left messages waiting to be shown, oldest first.</summary>
    public readonly Queue<MsgData> m_msgQeue = new Queue<MsgData>();

    /// <summary>The centre message on screen, and how long it stays.</summary>
    public TMP_Text m_messageCenterText;
    public float m_messageCenterTimer;

    /// <summary>Every message shown (type and localized text), oldest first.</summary>
    public readonly List<KeyValuePair<MessageType, string>> m_shownMessages = new List<KeyValuePair<MessageType, string>>();

    public static MessageHud instance => m_instance;

    void Awake()
    {
        m_instance = this;
        m_messageCenterText = new GameObject("CenterText", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_messageCenterText.transform.SetParent(transform, false);
    }

    void Start()
    {
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    void Update()
    {
        if (m_messageCenterTimer > 0f)
        {
            m_messageCenterTimer -= Time.deltaTime;
            if (m_messageCenterTimer <= 0f)
                m_messageCenterText.text = "";
        }
        UpdateMessage(Time.deltaTime);
        UpdateUnlockMsg();
    }

    MsgData m_currentMsg = new MsgData();
    float m_msgQueueTimer = 10f;

    /// <summary>
    /// The top-left row: the next queued message shows once the current one has been up a second (a repeat of
    /// the current one joins it at once, its amounts added); text and icon then fade out over four seconds.
    /// </summary>
    void UpdateMessage(float dt)
    {
        m_msgQueueTimer += dt;
        if (m_msgQeue.Count > 0)
        {
            MsgData next = m_msgQeue.Peek();
            bool repeat = m_msgQueueTimer < 4f && next.m_text == m_currentMsg.m_text && next.m_icon == m_currentMsg.m_icon;
            if (m_msgQueueTimer >= 1f || repeat)
            {
                m_msgQeue.Dequeue();
                if (repeat)
                    next.m_amount += m_currentMsg.m_amount;
                if (m_messageText != null)
                    m_messageText.text = next.m_amount > 1 ? next.m_text + " x" + next.m_amount : next.m_text;
                if (m_messageIcon != null)
                    m_messageIcon.sprite = next.m_icon;
                m_currentMsg = next;
                m_msgQueueTimer = 0f;
            }
        }
        float alpha = Mathf.Clamp01(1f - m_msgQueueTimer / 4f);
        if (m_messageText != null)
            m_messageText.canvasRenderer.SetAlpha(alpha);
        if (m_messageIcon != null)
            m_messageIcon.canvasRenderer.SetAlpha(m_messageIcon.sprite != null ? alpha : 0f);
    }

    void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showWhenHidden = false, bool log = false)
    {
        if (!showWhenHidden && Hud.IsUserHidden())
            return;
        string localized = Localization.instance.Localize(text);
        m_shownMessages.Add(new KeyValuePair<MessageType, string>(type, localized));
        if (type == MessageType.TopLeft)
            m_msgQeue.Enqueue(new MsgData { m_icon = icon, m_text = localized, m_amount = amount });
        else
        {
            m_messageCenterText.text = localized;
            m_messageCenterTimer = 4f;
        }
    }
}

public partial class Hud : MonoBehaviour
{
    static Hud m_instance;

    bool m_pieceSelectionVisible;
    bool m_userHidden;

    /// <summary>The HUD's root object: shown unless the player hid the HUD.</summary>
    public GameObject m_rootObject;

    public static Hud instance => m_instance;

    void Awake()
    {
        m_instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Update() => m_rootObject.SetActive(!m_userHidden);

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public static bool IsPieceSelectionVisible() => m_instance && m_instance.m_pieceSelectionVisible;

    public static bool IsUserHidden() => m_instance && m_instance.m_userHidden;
}

public partial class Menu : MonoBehaviour
{
    static Menu m_instance;

    bool m_visible;

    public static Menu instance => m_instance;

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    void Update()
    {
        if (ZInput.GetButtonDown("Menu") && !Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus())
            && !InventoryGui.IsVisible() && !TextInput.IsVisible())
        {
            if (m_visible)
                Hide();
            else
                Show();
        }
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    /// <summary>Opens the pause menu: its root shows.</summary>
    public void Show()
    {
        m_visible = true;
        if (m_root != null)
            m_root.SetActive(true);
    }

    /// <summary>Closes the pause menu: its root hides.</summary>
    public void Hide()
    {
        m_visible = false;
        if (m_root != null)
            m_root.SetActive(false);
    }
}

public partial class InventoryGui : MonoBehaviour
{
    static InventoryGui m_instance;

    bool m_visible;

    public static InventoryGui instance => m_instance;

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Update()
    {
        if (ZInput.GetButtonDown("Inventory") && Player.m_localPlayer && !Console.IsVisible() && !Menu.IsVisible())
            m_visible = !m_visible;
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape))
            m_visible = false;
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void Show() => m_visible = true;
}

public partial class StoreGui : MonoBehaviour
{
    static StoreGui m_instance;

    bool m_visible;

    public static StoreGui instance => m_instance;

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void Show() => m_visible = true;
}

public partial class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    static Minimap m_instance;

    public MapMode m_mode = MapMode.Small;

    public static Minimap instance => m_instance;

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.M) && !Console.IsVisible() && !Menu.IsVisible())
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    public static bool IsOpen() => m_instance && m_instance.m_mode == MapMode.Large;

    /// <summary>Switches the map: the small root shows in Small mode, the large root in Large mode.</summary>
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot != null)
            m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot != null)
            m_largeRoot.SetActive(mode == MapMode.Large);
    }
}

public partial class TextInput : MonoBehaviour
{
    static TextInput m_instance;

    bool m_visible;

    public TMP_Text m_topic;

    public static TextInput instance => m_instance;

    void Awake()
    {
        m_instance = this;
        m_topic = new GameObject("Topic", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_topic.transform.SetParent(transform, false);
    }

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void RequestText(string topic) { m_topic.text = topic ?? ""; m_visible = true; }

    public void Hide() => m_visible = false;
}

/// <summary>The game's input wrapper: keys from the engine's Input, named buttons mapped to keys or pad buttons.</summary>
public partial class ZInput
{
    /// <summary>
    /// Each named button maps to one fixed key in this stub, unlike the game, where the player can
    /// rebind the buttons in the settings.
    /// </summary>
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>(StringComparer.Ordinal)
    {
        ["JoyButtonA"] = KeyCode.JoystickButton0,
        ["JoyButtonB"] = KeyCode.JoystickButton1,
        ["JoyButtonX"] = KeyCode.JoystickButton2,
        ["JoyButtonY"] = KeyCode.JoystickButton3,
        ["JoyLBumper"] = KeyCode.JoystickButton4,
        ["JoyRBumper"] = KeyCode.JoystickButton5,
        ["JoyBack"] = KeyCode.JoystickButton6,
        ["JoyStart"] = KeyCode.JoystickButton7,
        ["JoyLStick"] = KeyCode.JoystickButton8,
        ["JoyRStick"] = KeyCode.JoystickButton9,
        ["Use"] = KeyCode.E,
        ["Attack"] = KeyCode.Mouse0,
        ["Remove"] = KeyCode.Mouse2,
        ["Jump"] = KeyCode.Space,
        ["Inventory"] = KeyCode.Tab,
        ["Map"] = KeyCode.M,
        ["Chat"] = KeyCode.Return,
        ["Menu"] = KeyCode.Escape,
        ["BuildMenu"] = KeyCode.Mouse1,
        ["Hotbar1"] = KeyCode.Alpha1,
        ["Hotbar2"] = KeyCode.Alpha2,
        ["Hotbar3"] = KeyCode.Alpha3,
        ["Hotbar4"] = KeyCode.Alpha4,
        ["Hotbar5"] = KeyCode.Alpha5,
        ["Hotbar6"] = KeyCode.Alpha6,
        ["Hotbar7"] = KeyCode.Alpha7,
        ["Hotbar8"] = KeyCode.Alpha8,
    };

    static readonly Dictionary<string, int> s_resetFrame = new Dictionary<string, int>(StringComparer.Ordinal);
    static bool s_gamepadActive;

    public static ZInput instance { get; } = new ZInput();

    /// <summary>Whether the player is on a gamepad (the host says so).</summary>
    public static bool IsGamepadActive() => s_gamepadActive;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);

    static bool Reset(string name) => s_resetFrame.TryGetValue(name, out int frame) && frame == Time.frameCount;

    public static bool GetButton(string name)
    {
        if (Reset(name))
            return false;
        if (s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key))
            return true;
        return Input.GetAxisRaw(name) > 0.5f;
    }

    public static bool GetButtonDown(string name)
    {
        if (Reset(name))
            return false;
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }

    /// <summary>Makes the button read as released for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name) => s_resetFrame[name] = Time.frameCount;

    public static float GetJoyRightStickY(bool smooth = true) => Input.GetAxis("JoyAxis 5");
}
