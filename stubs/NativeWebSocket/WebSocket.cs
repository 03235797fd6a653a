// Stand-in for NativeWebSocket (endel): a WebSocket client handed on to System.Net.WebSockets.ClientWebSocket; messages wait for DispatchMessageQueue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public enum WebSocketCloseCode
    {
        NotSet = 0,
        Normal = 1000,
        Away = 1001,
        ProtocolError = 1002,
        UnsupportedData = 1003,
        Undefined = 1004,
        NoStatus = 1005,
        Abnormal = 1006,
        InvalidData = 1007,
        PolicyViolation = 1008,
        TooBig = 1009,
        MandatoryExtension = 1010,
        ServerError = 1011,
        TlsHandshakeFailure = 1015
    }

    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    public class WebSocket
    {
        readonly Uri m_Uri;
        readonly Dictionary<string, string> m_Headers;
        readonly List<byte[]> m_MessageList = new List<byte[]>();
        readonly SemaphoreSlim m_SendLock = new SemaphoreSlim(1, 1);
        ClientWebSocket m_Socket;
        CancellationTokenSource m_TokenSource;
        SynchronizationContext m_Context;

        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        public WebSocket(string url, Dictionary<string, string> headers = null)
        {
            m_Uri = new Uri(url);
            m_Headers = headers ?? new Dictionary<string, string>();
            if (m_Uri.Scheme != "ws" && m_Uri.Scheme != "wss")
            {
                throw new ArgumentException("Unsupported protocol: " + m_Uri.Scheme);
            }
        }

        public WebSocketState State
        {
            get
            {
                if (m_Socket == null)
                {
                    return WebSocketState.Closed;
                }
                switch (m_Socket.State)
                {
                    case System.Net.WebSockets.WebSocketState.Connecting:
                        return WebSocketState.Connecting;
                    case System.Net.WebSockets.WebSocketState.Open:
                        return WebSocketState.Open;
                    case System.Net.WebSockets.WebSocketState.CloseSent:
                    case System.Net.WebSockets.WebSocketState.CloseReceived:
                        return WebSocketState.Closing;
                    default:
                        return WebSocketState.Closed;
                }
            }
        }

        public async Task Connect()
        {
            m_Context = SynchronizationContext.Current;
            try
            {
                m_TokenSource = new CancellationTokenSource();
                m_Socket = new ClientWebSocket();
                foreach (KeyValuePair<string, string> header in m_Headers)
                {
                    m_Socket.Options.SetRequestHeader(header.Key, header.Value);
                }
                await m_Socket.ConnectAsync(m_Uri, m_TokenSource.Token);
                OnOpen?.Invoke();
                await Receive();
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message);
                OnClose?.Invoke(WebSocketCloseCode.Abnormal);
            }
            finally
            {
                if (m_Socket != null)
                {
                    m_TokenSource.Cancel();
                    m_Socket.Dispose();
                }
            }
        }

        public Task Send(byte[] bytes)
        {
            return SendMessage(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary);
        }

        public Task SendText(string message)
        {
            return SendMessage(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text);
        }

        public async Task Close()
        {
            if (State == WebSocketState.Open)
            {
                await m_Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, m_TokenSource.Token);
            }
        }

        public void DispatchMessageQueue()
        {
            byte[][] messages;
            lock (m_MessageList)
            {
                if (m_MessageList.Count == 0)
                {
                    return;
                }
                messages = m_MessageList.ToArray();
                m_MessageList.Clear();
            }
            foreach (byte[] message in messages)
            {
                OnMessage?.Invoke(message);
            }
        }

        async Task SendMessage(ArraySegment<byte> buffer, WebSocketMessageType messageType)
        {
            if (m_Socket == null)
            {
                throw new InvalidOperationException("WebSocket is not connected");
            }
            await m_SendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await m_Socket.SendAsync(buffer, messageType, true, m_TokenSource.Token).ConfigureAwait(false);
            }
            finally
            {
                m_SendLock.Release();
            }
        }

        async Task Receive()
        {
            WebSocketCloseCode closeCode = WebSocketCloseCode.Abnormal;
            byte[] buffer = new byte[8192];
            try
            {
                while (m_Socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    using MemoryStream message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await m_Socket.ReceiveAsync(new ArraySegment<byte>(buffer), m_TokenSource.Token).ConfigureAwait(false);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (m_Socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        {
                            await m_Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, m_TokenSource.Token).ConfigureAwait(false);
                        }
                        closeCode = result.CloseStatus.HasValue ? (WebSocketCloseCode)(int)result.CloseStatus.Value : WebSocketCloseCode.NoStatus;
                        break;
                    }
                    lock (m_MessageList)
                    {
                        m_MessageList.Add(message.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                m_TokenSource.Cancel();
            }
            finally
            {
                await OnMainThread(() => OnClose?.Invoke(closeCode));
            }
        }

        Task OnMainThread(Action action)
        {
            if (m_Context == null || m_Context == SynchronizationContext.Current)
            {
                action();
                return Task.CompletedTask;
            }
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            m_Context.Post(_ =>
            {
                try
                {
                    action();
                }
                finally
                {
                    done.TrySetResult(true);
                }
            }, null);
            return done.Task;
        }
    }
}
