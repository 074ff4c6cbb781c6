/*
 * Plain serializable shapes for releases. A manifest has a format number, version, notes and file
 * entries. A signed release pairs a payload string with its signature. Install.Remove reads a
 * manifest, maps each file Path through the engine and keeps entries marked Preserve.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.CSharp.RuntimeBinder;
using System.Web.Script.Serialization;

namespace Zennevo.Launcher
{
    public sealed class ReleaseFile
    {
        public string Path { get; set; }
        public string Hash { get; set; }
        public long Size { get; set; }
        public bool Preserve { get; set; }
    }
    public sealed class ReleaseManifest
    {
        public int Format { get; set; }
        public string Version { get; set; }
        public string Notes { get; set; }
        public ReleaseFile[] Files { get; set; }
    }
    public sealed class SignedRelease
    {
        public string Payload { get; set; }
        public string Signature { get; set; }
    }
}
