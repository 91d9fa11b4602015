// Stand-in for the game engine's API (not the engine): web requests, textures and asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace UnityEngine
{
    public enum ThreadPriority
    {
        Normal
    }

    /// <summary>
    /// An HTTP request that is sent synchronously and is complete when the constructor returns.
    /// </summary>
    public class WWW : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly byte[] _bytes = Array.Empty<byte>();

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, url))
                {
                    if (postData != null)
                    {
                        request.Content = new ByteArrayContent(postData);
                    }
                    if (headers != null)
                    {
                        foreach (KeyValuePair<string, string> header in headers)
                        {
                            string value = header.Value ?? "";
                            if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Content?.Headers.TryAddWithoutValidation(header.Key, value);
                            }
                            else
                            {
                                request.Headers.TryAddWithoutValidation(header.Key, value);
                            }
                        }
                    }
                    using (HttpResponseMessage response = Client.Send(request))
                    using (MemoryStream body = new MemoryStream())
                    {
                        response.Content.ReadAsStream().CopyTo(body);
                        _bytes = body.ToArray();
                        if (!response.IsSuccessStatusCode)
                        {
                            error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            text = Encoding.UTF8.GetString(_bytes);
            assetBundle = new AssetBundle(_bytes);
        }

        public string text { get; }

        public string error { get; }

        /// <summary>
        /// Always true here, unlike Unity, where it stays false until the download has finished.
        /// </summary>
        public bool isDone
        {
            get { return true; }
        }

        public ThreadPriority threadPriority { get; set; } = ThreadPriority.Normal;

        public AssetBundle assetBundle { get; }

        public void LoadImageIntoTexture(Texture2D tex)
        {
            // Keeps the raw response bytes; Unity instead decodes the image into the texture.
            tex.bytes = _bytes;
        }

        /// <summary>
        /// Nothing to release: the response was read and closed in the constructor.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Texture2D
    {
        public Texture2D(int width, int height)
        {
        }

        public byte[] bytes { get; internal set; }
    }

    public class AssetBundle
    {
        internal AssetBundle(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; }
    }
}
