using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.CSharp.RuntimeBinder;
using System.Web.Script.Serialization;

namespace Zennevo.Launcher
{
    public sealed class UpdateProgress { public string Message; public long Done, Total; public UpdateProgress(string message, long done = 0, long total = 0) { Message = message; Done = done; Total = total; } }
    public sealed class UpdatePlan
    {
        public string Envelope;
        public ReleaseManifest Release;
        public List<ReleaseFile> Changed, Removed;
        /// <summary>
        /// Files sharing a hash are counted once. For example, two 10-byte files with the same hash
        /// plus one 5-byte file total 15 bytes.
        /// </summary>
        public long DownloadBytes { get { return Changed.Select(f => f.Hash).Distinct().Sum(h => Changed.First(f => f.Hash == h).Size); } }
    }
}
