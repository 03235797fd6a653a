// Stand-in for UnityEngine: receives the response body of a UnityWebRequest.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        public string text => data != null && data.Length > 0 ? Encoding.UTF8.GetString(data) : "";
        public bool isDone { get; private set; }
        public string error { get; protected set; }

        internal void ReceiveData(byte[] body)
        {
            data = body;
            OnReceived(body);
            isDone = true;
        }

        protected virtual void OnReceived(byte[] body)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D m_Texture;

        public DownloadHandlerTexture(bool readable)
        {
        }

        public Texture2D texture
        {
            get
            {
                if (m_Texture == null && data != null)
                {
                    m_Texture = new Texture2D(2, 2);
                    if (!m_Texture.LoadImage(data, false))
                    {
                        m_Texture = null;
                    }
                }
                return m_Texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            return ((DownloadHandlerTexture)www.downloadHandler).texture;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture(true) };
        }
    }
}
