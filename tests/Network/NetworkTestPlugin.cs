using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Tests.Network;

/// <summary>
/// A plugin the network tests load into the example's peers (<c>--plugin</c>): it registers a product required on all
/// peers, at the version its config names ([Test] ProductVersion, default 1.0), and an echo operation on it; the console
/// command <c>testecho TEXT</c> sends the request to the authority and prints the result when it arrives.
/// </summary>
[BepInPlugin(Guid, "Cyribex network test", "1.0.0")]
[BepInDependency(ZalraRia.Cyribex.Crucible.Plugin.Guid)]
public sealed class NetworkTestPlugin : BaseUnityPlugin
{
    public const string Guid = "cyribex.tests.network";
    public const string ProductId = "cyribex.test.network";
    public const string ProductName = "Network Test";
    public const string EchoOperation = "cyribex.test.echo";

    private ProductRegistration product;
    private IDisposable echo;
    private Task<OperationResult<string>> pending;

    private void Awake()
    {
        string version = Config.Bind("Test", "ProductVersion", "1.0", "Version of the test product this peer announces.").Value;
        product = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(ProductId, ProductName, new Version(version),
            new Version(0, 1), new Version(0, 1), MultiplayerPolicy.RequiredOnAllPeers));
        echo = ZalraRia.Cyribex.Crucible.Plugin.Services.Operations.Register(product, new OperationDescriptor(EchoOperation, PeerProtocol.Version),
            new TextCodec(), (context, text) => OperationExecution<string>.Success(
                "echo:" + text + " from " + (context.IsLocal ? "local" : "peer " + context.SenderId)));
        CommandManager.Instance.AddConsoleCommand(new EchoCommand(this));
    }

    private void Update()
    {
        if (pending == null || !pending.IsCompleted)
            return;
        OperationResult<string> result = pending.Result;
        pending = null;
        global::Console.instance?.Print("echo result: " + result.State + " " + result.Code + " " + result.Reply);
    }

    private void OnDestroy()
    {
        echo?.Dispose();
        product?.Dispose();
    }

    private void Send(string text)
    {
        if (pending != null)
        {
            global::Console.instance?.Print("echo busy");
            return;
        }
        pending = ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<string, string>(EchoOperation, text, CancellationToken.None);
    }

    private sealed class EchoCommand : ConsoleCommand
    {
        private readonly NetworkTestPlugin plugin;
        public EchoCommand(NetworkTestPlugin plugin) { this.plugin = plugin; }
        public override string Name => "testecho";
        public override string Help => "Sends TEXT through the test echo operation to the authority.";
        public override void Run(string[] args) => plugin.Send(string.Join(" ", args ?? Array.Empty<string>()));
    }

    private sealed class TextCodec : IOperationCodec<string, string>
    {
        public byte[] EncodeRequest(string request) => Encoding.UTF8.GetBytes(request);
        public string DecodeRequest(byte[] bytes) => Encoding.UTF8.GetString(bytes);
        public byte[] EncodeReply(string reply) => Encoding.UTF8.GetBytes(reply);
        public string DecodeReply(byte[] bytes) => Encoding.UTF8.GetString(bytes);
    }
}
