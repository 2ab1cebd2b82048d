// A plain stand-in for Unity's engine web requests (AsyncOperation, UnityWebRequest,
// UnityWebRequestMultimedia, DownloadHandlerAudioClip), written from the plug-in's callers. Only
// file:// URIs are served: a request sent in one frame reads its file at the start of the next.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
        internal byte[] data { get; set; }
    }

    /// <summary>Receives a sound file; GetContent decodes it into a clip named after the file.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private AudioClip _clip;

        internal DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            this.uri = uri;
            this.audioType = audioType;
        }

        internal string uri { get; }
        internal AudioType audioType { get; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (!(www.downloadHandler is DownloadHandlerAudioClip handler))
            {
                throw new InvalidOperationException("The request has no audio clip download handler");
            }
            if (www.result != UnityWebRequest.Result.Success) { return null; }
            if (handler._clip == null)
            {
                string name = Path.GetFileNameWithoutExtension(new Uri(handler.uri).LocalPath);
                if (handler.audioType != AudioType.MPEG) { throw new NotSupportedException("Audio type " + handler.audioType + " cannot be decoded"); }
                handler._clip = AudioClip.DecodeMpeg(name, handler.data);
            }
            return handler._clip;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError
        }

        // Requests sent and not yet done; the engine completes them at the start of the next frame.
        internal static readonly List<UnityWebRequest> Pending = new List<UnityWebRequest>();

        private UnityWebRequestAsyncOperation _operation;

        public UnityWebRequest(string url) { this.url = url; }

        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => _operation != null && _operation.isDone;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) { throw new InvalidOperationException("UnityWebRequest has already been sent"); }
            _operation = new UnityWebRequestAsyncOperation();
            Pending.Add(this);
            return _operation;
        }

        /// <summary>Ends a request still in flight with a connection error.</summary>
        public void Abort()
        {
            if (_operation == null || isDone) { return; }
            Finish(Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            Pending.Remove(this);
            downloadHandler = null;
        }

        internal static void CompletePending()
        {
            foreach (UnityWebRequest request in Pending.ToArray()) { request.Complete(); }
        }

        /// <summary>Reads the file the URI names into the download handler, or fails with the reason.</summary>
        private void Complete()
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.IsFile)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host: only file:// URIs are served");
                return;
            }
            try
            {
                byte[] bytes = File.ReadAllBytes(uri.LocalPath);
                if (downloadHandler != null) { downloadHandler.data = bytes; }
                Finish(Result.Success, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Finish(Result.ConnectionError, "Cannot read " + uri.LocalPath + ": " + ex.Message);
            }
        }

        private void Finish(Result outcome, string message)
        {
            Pending.Remove(this);
            result = outcome;
            error = message;
            _operation.isDone = true;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }
}
