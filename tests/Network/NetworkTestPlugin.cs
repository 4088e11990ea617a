using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Tests.Network;

/// <summary>
/// A plugin the network tests load into the example's peers (<c>--plugin</c>), playing another mod's part: it registers a
/// product required on all peers, at the version its config names ([Test] ProductVersion, default 1.0), an echo operation
/// on it, an owner command that a peer answers unless [Test] AnswersGreeting is false, and a server-bound setting
/// [Test] SharedValue. Its console commands call Crucible's public APIs and print what they return:
/// <list type="bullet">
/// <item><c>testecho TEXT</c>: the echo request to the authority.</item>
/// <item><c>testcommand PEER TEXT</c> (server): the owner command to one client.</item>
/// <item><c>testcaps PEER</c>: the admission capabilities, read through the contracts' readers.</item>
/// <item><c>testnotice PEER [TEXT]</c> (server): a server notice to one client.</item>
/// <item><c>testsetting [VALUE]</c>: prints, or writes locally, the shared setting.</item>
/// <item><c>testmischief PEER</c> (server): the cheat-policy verdict of every category for one client.</item>
/// <item><c>testidentity create</c> / <c>testidentity read USER:ID</c>: an object with an instance identity.</item>
/// <item><c>testrefusal</c>: the refusal inbox.</item>
/// </list>
/// </summary>
[BepInPlugin(Guid, "Cyribex network test", "1.0.0")]
[BepInDependency(ZalraRia.Cyribex.Crucible.Plugin.Guid)]
public sealed class NetworkTestPlugin : BaseUnityPlugin
{
    public const string Guid = "cyribex.tests.network";
    public const string ProductId = "cyribex.test.network";
    public const string ProductName = "Network Test";
    public const string EchoOperation = "cyribex.test.echo";
    public const string GreetCommand = "cyribex.test.greet";
    public const string IdentityKey = "cyribex.test.instance";

    private ProductRegistration product;
    private IDisposable echo;
    private IDisposable greet;
    private ConfigEntry<int> shared;
    /// <summary>
    /// Numbers the owner commands sent, so their ids read greet-1, greet-2 and so on.
    /// </summary>
    private int sent;
    /// <summary>Requests on their way, by the label their result is printed under (one at a time each).</summary>
    private readonly Dictionary<string, Task<OperationResult<string>>> pending = new();

    private void Awake()
    {
        // The text is parsed as a Version, so a value without a minor part such as "1" makes
        // Version's constructor throw and Awake stop here.
        string version = Config.Bind("Test", "ProductVersion", "1.0", "Version of the test product this peer announces.").Value;
        bool answers = Config.Bind("Test", "AnswersGreeting", true, "Whether this peer registers the test owner command.").Value;
        shared = CyribexConfig.Bind(Config, "Test", "SharedValue", 1, "A server rule of the test product.", ConfigScope.ServerAuthoritative);
        product = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(ProductId, ProductName, new Version(version),
            new Version(0, 1), new Version(0, 1), MultiplayerPolicy.RequiredOnAllPeers));
        // The echo handler answers "echo:TEXT from local" when run on the same peer, and "from
        // peer ID" with the sender's id otherwise.
        echo = ZalraRia.Cyribex.Crucible.Plugin.Services.Operations.Register(product, new OperationDescriptor(EchoOperation, PeerProtocol.Version),
            new TextCodec(), (context, text) => OperationExecution<string>.Success(
                "echo:" + text + " from " + (context.IsLocal ? "local" : "peer " + context.SenderId)));
        // When AnswersGreeting is false, no command is registered and greet stays null, so the
        // peer has nothing to answer the owner command with.
        if (answers)
            greet = ZalraRia.Cyribex.Crucible.Plugin.Services.PeerCommands.Register(product, new OperationDescriptor(GreetCommand, PeerProtocol.Version),
                new TextCodec(), (context, text) => OperationExecution<string>.Success(
                    "greet:" + text + " at peer " + context.LocalPeerId + " from " + context.AuthorityPeerId));
        // All arguments are joined with spaces into one request; the task is stored under "echo"
        // until Update prints it.
        Add("testecho", "TEXT: sends TEXT through the test echo operation to the authority.", args => Start("echo", () =>
            ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<string, string>(EchoOperation, string.Join(" ", args), CancellationToken.None)));
        // The first argument is the target peer, or empty when none is given. The pre-increment
        // makes the first request id greet-1, and the text is the remaining arguments.
        Add("testcommand", "PEER TEXT: sends the test owner command to a client.", args => Start("command", () =>
            ZalraRia.Cyribex.Crucible.Plugin.PeerCommandClient.SendAsync<string, string>(args.FirstOrDefault() ?? "", GreetCommand,
                "greet-" + ++sent, string.Join(" ", args.Skip(1)), CancellationToken.None)));
        Add("testcaps", "PEER: prints the admission capabilities.", Capabilities);
        // Peer parses the first argument as the target and the rest is the notice text; the
        // printed value is what TrySend returns.
        Add("testnotice", "PEER [TEXT]: sends a server notice to a client.", args => Print("notice sent: " +
            CyribexServerNotices.TrySend(ProductId, Peer(args), string.Join(" ", args.Skip(1)))));
        Add("testsetting", "[VALUE]: prints, or writes locally, [Test] SharedValue.", args =>
        {
            // A value that is not an integer makes int.Parse throw before anything is written or
            // printed.
            if (args.Length > 0)
                shared.Value = int.Parse(args[0], CultureInfo.InvariantCulture);
            Print("test setting: " + shared.Value);
        });
        Add("testmischief", "PEER: prints the server's cheat verdict of each category for a client.", args =>
        {
            // The rpc is null when there is no network instance or no peer with that id; it is
            // passed on unchanged.
            ZRpc rpc = ZNet.instance?.GetPeer(Peer(args))?.m_rpc;
            Print("mischief: " + string.Join(", ", MischiefCategories.All.Select(category =>
            {
                MischiefDecision decision = CyribexMischief.DecideForPeer(rpc, category);
                return category + " " + (decision.Allowed ? "allowed" : "refused " + decision.Reason);
            })));
        });
        Add("testidentity", "create | read USER:ID: assigns, or reads, the test instance identity of an object.", Identity);
        // With no pending refusal the inbox prints empty, and a missing last code prints as
        // "none".
        Add("testrefusal", "Prints the refusal inbox.", _ => Print("refusal inbox: " +
            string.Join(" | ", CyribexRefusals.Pending?.RefusalLines ?? Array.Empty<string>()) + "; code " + (CyribexRefusals.LastCode ?? "none")));
    }

    private void Update()
    {
        // The completed entries are copied with ToList first, because removing from the dictionary
        // while enumerating it would throw.
        foreach (KeyValuePair<string, Task<OperationResult<string>>> request in pending.Where(p => p.Value.IsCompleted).ToList())
        {
            pending.Remove(request.Key);
            // The task has completed, so Result does not block here.
            OperationResult<string> result = request.Value.Result;
            Print(request.Key + " result: " + result.State + " " + result.Code + " " + result.Reply);
        }
    }

    private void OnDestroy()
    {
        // Disposes in the reverse of registration order, so the operation and command go before
        // the product they were registered on.
        greet?.Dispose();
        echo?.Dispose();
        product?.Dispose();
    }

    /// <summary>
    /// Prints nothing when there is no console instance.
    /// </summary>
    private static void Print(string line) => global::Console.instance?.Print(line);

    /// <summary>
    /// A missing first argument reads as peer 0, and a non-numeric one makes long.Parse throw.
    /// </summary>
    private static long Peer(string[] args) => long.Parse(args.FirstOrDefault() ?? "0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each label allows one request at a time. A second call while one is pending prints "LABEL
    /// busy" without calling send.
    /// </summary>
    private void Start(string label, Func<Task<OperationResult<string>>> send)
    {
        if (pending.ContainsKey(label))
            Print(label + " busy");
        else
            pending[label] = send();
    }

    /// <summary>
    /// Resolves the three contract delegates and reads them through each contract's own reader. The
    /// count prints "unknown" when its read fails. The support read's result is not checked, so its
    /// value is printed as TryRead leaves it.
    /// </summary>
    private static void Capabilities(string[] args)
    {
        CapabilityRegistry capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
        capabilities.TryResolve(VanillaSupportContract.Id, VanillaSupportContract.ContractVersion, out Func<int> support);
        capabilities.TryResolve(VanillaPeersContract.Id, VanillaPeersContract.ContractVersion, out Func<int> count);
        capabilities.TryResolve(PeerKindContract.Id, PeerKindContract.ContractVersion, out Func<long, int> kind);
        VanillaSupportContract.TryRead(support, out int supportValue);
        string countText = VanillaPeersContract.TryRead(count, out int countValue) ? countValue.ToString(CultureInfo.InvariantCulture) : "unknown";
        Print("capabilities: vanillasupport " + supportValue + ", vanillacount " + countText + ", kind " + PeerKindContract.Read(kind, Peer(args)));
    }

    private static void Identity(string[] args)
    {
        if (args.FirstOrDefault() == "create")
        {
            // The new object sits at the origin, and its prefab is identified by the stable hash
            // of the name.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "CyribexTestObject".GetStableHashCode());
            InstanceIdentityResult result = CyribexInstanceIdentity.Ensure(zdo, IdentityKey);
            Print("identity " + result.Status + " on " + zdo.m_uid + ": " + result.Token?.Value);
            return;
        }
        // Any first argument other than "create" is a read. The second argument, such as "123:45",
        // splits into user 123 and id 45. Anything but exactly two numeric parts prints "no
        // object".
        string[] id = (args.Skip(1).FirstOrDefault() ?? "").Split(':');
        ZDO found = id.Length == 2 && long.TryParse(id[0], out long user) && uint.TryParse(id[1], out uint number)
            ? ZDOMan.instance.GetZDO(new ZDOID(user, number)) : null;
        // "none" means the object exists but has no identity under the test key.
        Print("identity read: " + (found == null ? "no object" : CyribexInstanceIdentity.Read(found, IdentityKey)?.Value ?? "none"));
    }

    private static void Add(string name, string help, Action<string[]> run)
        => CommandManager.Instance.AddConsoleCommand(new TestCommand(name, help, run));

    /// <summary>
    /// Adapts a name, help text and delegate to Jotunn's ConsoleCommand, so each command can be
    /// written inline in Awake.
    /// </summary>
    private sealed class TestCommand : ConsoleCommand
    {
        private readonly string name, help;
        private readonly Action<string[]> run;
        public TestCommand(string name, string help, Action<string[]> run) { this.name = name; this.help = help; this.run = run; }
        public override string Name => name;
        public override string Help => help;
        /// <summary>
        /// Null arguments become an empty array, so the handlers can use FirstOrDefault and Skip
        /// without null checks.
        /// </summary>
        public override void Run(string[] args) => run(args ?? Array.Empty<string>());
    }

    /// <summary>
    /// Requests and replies are both plain UTF-8 strings, and each decoder reverses its encoder.
    /// </summary>
    private sealed class TextCodec : IOperationCodec<string, string>
    {
        public byte[] EncodeRequest(string request) => Encoding.UTF8.GetBytes(request);
        public string DecodeRequest(byte[] bytes) => Encoding.UTF8.GetString(bytes);
        public byte[] EncodeReply(string reply) => Encoding.UTF8.GetBytes(reply);
        public string DecodeReply(byte[] bytes) => Encoding.UTF8.GetString(bytes);
    }
}
