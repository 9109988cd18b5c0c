// Stand-in for Fleck (not served): WebSocketServer and IWebSocketConnection with the members PrintLabels calls.
// The WebSocket work is done by websocket-sharp (WebSocketSharp-netstandard).
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Task Send(string message);
    }

    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer server;

        /// <summary>
        /// supportDualStack is ignored; Fleck uses it to listen on IPv4 and IPv6 together.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack = true)
        {
            server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            // Only "/" is served; Fleck accepts any path.
            server.AddWebSocketService("/", () => new Connection(config));
            server.Start();
        }

        public void Dispose() => server.Stop();

        private class Connection : WebSocketBehavior, IWebSocketConnection
        {
            public Connection(Action<IWebSocketConnection> config) => config(this);

            Action IWebSocketConnection.OnOpen { get; set; }
            Action IWebSocketConnection.OnClose { get; set; }
            Action<string> IWebSocketConnection.OnMessage { get; set; }
            private IWebSocketConnection Self => this;

            protected override void OnOpen() => Self.OnOpen?.Invoke();
            protected override void OnClose(CloseEventArgs e) => Self.OnClose?.Invoke();
            protected override void OnMessage(MessageEventArgs e) => Self.OnMessage?.Invoke(e.Data);

            Task IWebSocketConnection.Send(string message)
            {
                Send(message);
                return Task.CompletedTask;
            }
        }
    }
}
