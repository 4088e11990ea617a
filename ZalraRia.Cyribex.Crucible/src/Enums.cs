/*
 * Declares the enumerations shared across the library, as plain value lists with no behavior of
 * their own. Apart from FrameKind and PeerCommandFrameKind, which start at 1, every enum here
 * numbers its members from 0 in declaration order, so its first member is also its default value.
 */
namespace ZalraRia.Cyribex.Crucible;

public enum AdmissionMode
{
    Strict,
    AllowVanilla,
}

/// <summary>
/// Refused is 0, so an uninitialized AmendRoute reads as Refused.
/// </summary>
public enum AmendRoute
{
    Refused,
    Own,
    Publish,
    Server,
}

/// <summary>
/// None is 0 and so is the default value; every other member names a specific reason.
/// </summary>
public enum ConfigBlockReason
{
    None,
    AuthorityPending,
    NotAdmin,
    ServerLocked,
    VanillaServer,
    ProductDisabled,
    ServerOnly,
    MischiefDenied,
}

public enum ConfigScope
{
    Local,
    ServerAuthoritative,
    Cheat,
}

public enum ConfigValueSource
{
    Own,
    Server,
    Locked,
}

public enum ConfigVisibility
{
    Shown,
    Hidden,
}

/// <summary>
/// Values rise from All at 0 to None at 4. Inserting or reordering members shifts those numbers for
/// any code that compares or stores them.
/// </summary>
public enum ConsoleFilterLevel
{
    All,
    Info,
    Warning,
    Error,
    None,
}

public enum FontKind
{
    Game,
    OperatingSystem,
    Builtin,
}

/// <summary>
/// Numbering starts at 1, giving Probe through Reply the values 1 to 7. Zero has no named member,
/// so a default or zero-filled FrameKind matches none of them.
/// </summary>
public enum FrameKind
{
    Probe = 1,
    Hello,
    Capabilities,
    Request,
    Status,
    Cancel,
    Reply,
}

public enum GuardAction
{
    Move,
    Merge,
    Pickup,
    Sort,
    StorageCraft,
    Split,
    Restock,
    Float,
    Cheat,
}

public enum GuardAudit
{
    Clean,
    Violation,
    Expected,
}

public enum HandshakePeerAction
{
    Continue,
    RefuseBeforeSpawn,
}

public enum HostSurface
{
    Graphical,
    Headless,
}

public enum HudAttachSide
{
    Right,
    Below,
    Left,
    Above,
}

public enum InputBlock
{
    None,
    Typing,
    Menu,
    ModWindow,
    GameUi,
}

public enum InputContext
{
    Gameplay,
    Window,
    Global,
    MirroredKey,
}

public enum InstanceIdentityStatus
{
    Existing,
    Assigned,
    NotOwner,
    Invalid,
}

public enum KitBuildTabClick
{
    Game,
    Select,
    Act,
}

public enum KitBuildTabLeave
{
    Stay,
    SelectFirst,
    ResetIndex,
}

public enum KitBuildTabState
{
    Hidden,
    Shown,
    Blocked,
}

public enum KitBuildTabTeardown
{
    Remove,
    Neutralize,
}

public enum KitClickKind
{
    Plain,
    Shift,
    Ctrl,
}

public enum KitFieldMode
{
    Search,
    Numeric,
    Text,
    Password,
    /// <summary>Like Text, but the words shrink and wrap to fit the box while it is not typed in.</summary>
    Name,
}

public enum KitGamePanels
{
    Auto,
    Always,
    Never,
}

public enum KitGlyph
{
    Bars,
    CompactBars,
    SmallGrid,
    MediumGrid,
    LargeGrid,
    SortAscending,
    SortDescending,
    SortType,
    SortWeight,
    SortDefault,
    Star,
    Cross,
    Minus,
    Plus,
    Snowflake,
    Bolt,
    Moon,
    Pillow,
    Bed,
    Chevron,
    Lock,
    Cloud,
}

public enum KitKeyboardOutcome
{
    Focused,
    SteamKeyboard,
    Unavailable,
}

public enum KitMapFrameAction
{
    None,
    Build,
    Keep,
    Remove,
}

public enum KitMapFrameKind
{
    Small,
    Large,
}

public enum KitRegion
{
    Inventory,
    Status,
    Equipment,
    Crafting,
    Header,
    Extras,
}

public enum KitTabVisual
{
    Lit,
    Dim,
}

public enum KitThemeKind
{
    Brown,
    Timber,
}

public enum KitTileView
{
    List,
    CompactList,
    SmallGrid,
    MediumGrid,
    LargeGrid,
}

public enum KitTipKind
{
    Value,
    Comparison,
    Cost,
    Status,
}

public enum KitTipTone
{
    Normal,
    Muted,
    Accent,
    Good,
    Bad,
    Warning,
}

public enum KitUiOwner
{
    Native,
    Cyribex,
    Foreign,
}

/// <summary>
/// Error is 0 and Debug is 4. This runs the opposite way from NoiseSeverity, where Info is 0 and
/// Fatal is 3.
/// </summary>
public enum LogSeverity
{
    Error,
    Warning,
    Info,
    Verbose,
    Debug,
}

/// <summary>
/// Quiet is 0 and Debug is 3, so members sharing a name with LogSeverity carry different numbers:
/// Verbose is 2 here but 3 there.
/// </summary>
public enum LogVerbosity
{
    Quiet,
    Normal,
    Verbose,
    Debug,
}

public enum CyribexMenuKeyAction
{
    None,
    Open,
    Close,
}

public enum CyribexMenuReturnAction
{
    None,
    CloseGameMenu,
    Reopen,
    Forget,
}

public enum CyribexProductOpen
{
    Unavailable,
    Settings,
    Feature,
    Choices,
}

public enum MischiefAccess
{
    Nobody,
    Admins,
    Listed,
    Everyone,
}

public enum MischiefCategory
{
    Personal,
    Economy,
    World,
    Information,
    Travel,
    Progress,
}

public enum MultiplayerPolicy
{
    ClientOnly,
    Optional,
    RequiredOnAllPeers,
    ServerOnly,
}

public enum NoiseSeverity
{
    Info,
    Warning,
    Error,
    Fatal,
}

public enum NoticeChannel
{
    Hud,
    Log,
}

public enum NoticeOutcome
{
    Show,
    Suppressed,
    Cleared,
    Idle,
}

public enum OperationState
{
    Queued,
    Pending,
    Succeeded,
    Rejected,
    Cancelled,
    RecoveryRequired,
}

public enum OverrideOutcome
{
    Unchanged,
    Applied,
    Rejected,
    Cleared,
    TooLarge,
}

/// <summary>
/// Sixteen buttons, numbered 0 for A through 15 for DPadRight in declaration order.
/// </summary>
public enum PadButton
{
    A,
    B,
    X,
    Y,
    LeftBumper,
    RightBumper,
    LeftTrigger,
    RightTrigger,
    Back,
    Start,
    LeftStick,
    RightStick,
    DPadUp,
    DPadDown,
    DPadLeft,
    DPadRight,
}

public enum PathPlatform
{
    Windows,
    Unix,
}

/// <summary>
/// RequiredOnAllPeers is 0 here but 2 in MultiplayerPolicy, so casting the number between the two
/// enums maps it to ClientOnly instead.
/// </summary>
public enum PeerClass
{
    RequiredOnAllPeers,
    ClientOptional,
    ServerOnly,
}

/// <summary>
/// As with FrameKind, numbering starts at 1, so Bind through Reply are 1 to 6 and 0 is unnamed.
/// </summary>
public enum PeerCommandFrameKind
{
    Bind = 1,
    Bound,
    Request,
    Status,
    Cancel,
    Reply,
}

public enum PeerKind
{
    Unknown,
    Pending,
    Crucible,
    Vanilla,
}
