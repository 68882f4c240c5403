/*
 * Stand-in for UnityEngine.Networking: UnityWebRequest fetching over HttpClient (http, https) or
 * from disk (file://) on a worker thread, its async operation that coroutines wait on, and the
 * audio download handler (WAV decoded into an AudioClip; OGG and MP3 end in an error, there is
 * no decoder for them here).
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() : base(false) { }
    }

    public class UnityWebRequest : Il2CppSystem.Object, IDisposable
    {
        private static readonly HttpClient _http = new();
        private readonly CancellationTokenSource _cancelar = new();
        private UnityWebRequestAsyncOperation? _op;
        private volatile bool _feito;

        internal UnityWebRequest(string url, DownloadHandler handler) { Url = url; Handler = handler; }

        internal string Url { get; }
        internal DownloadHandler Handler { get; }

        public bool isDone => _feito;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest já enviado");
            _op = new UnityWebRequestAsyncOperation();
            Task.Run(Buscar);
            return _op;
        }

        private async Task Buscar()
        {
            try
            {
                byte[] dados;
                if (Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) dados = await File.ReadAllBytesAsync(Caminho(Url), _cancelar.Token);
                else
                {
                    using var r = await _http.GetAsync(Url, _cancelar.Token);
                    r.EnsureSuccessStatusCode();
                    dados = await r.Content.ReadAsByteArrayAsync(_cancelar.Token);
                }
                Handler.Receber(dados);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Debug.LogWarning($"UnityWebRequest {Url}: {e.Message}"); }
            Fim();
        }

        /// <summary>file:///C:/x, file:////srv/x and file:///srv/x as a local path.</summary>
        private static string Caminho(string url)
        {
            var p = Uri.UnescapeDataString(url.Substring("file:".Length)).Replace('\\', '/');
            p = "/" + p.TrimStart('/');
            if (p.Length >= 3 && char.IsLetter(p[1]) && p[2] == ':') p = p.Substring(1); // a Windows drive
            return p;
        }

        private void Fim()
        {
            if (_feito) return;
            _feito = true;
            if (_op != null) _op.isDone = true;
        }

        public void Abort()
        {
            _cancelar.Cancel();
            Fim();
        }

        public void Dispose()
        {
            if (!_feito) Abort();
            _cancelar.Dispose();
        }
    }

    public abstract class DownloadHandler : Il2CppSystem.Object
    {
        /// <summary>The downloaded bytes; throws when they can't be made into the content.</summary>
        internal abstract void Receber(byte[] dados);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string _url;
        private readonly AudioType _tipo;
        private Som? _som;
        private AudioClip? _clip;

        internal DownloadHandlerAudioClip(string url, AudioType tipo) { _url = url; _tipo = tipo; }

        internal override void Receber(byte[] dados) =>
            _som = _tipo == AudioType.WAV ? Som.DeWav(dados) : throw new NotSupportedException($"{_tipo}: sem decodificador neste ambiente (só WAV)");

        /// <summary>The clip of a finished request (null when the download or the decoding failed).</summary>
        public static AudioClip? GetContent(UnityWebRequest www)
        {
            if (www.Handler is not DownloadHandlerAudioClip h) throw new InvalidOperationException("o pedido não tem DownloadHandlerAudioClip");
            if (!www.isDone || h._som == null) return null;
            return h._clip ??= new AudioClip(Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(h._url)), h._som);
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
