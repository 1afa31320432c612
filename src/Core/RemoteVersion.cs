/*
 * Maps the version API's JSON fields, named in lowercase, onto properties through data contract
 * serialization. This covers the target version, the notes and two SHA-256 hashes.
 */
using System;
using System.Runtime.Serialization;

namespace ModMenuManager.Core
{
    /// <summary>Antwort der Versions-API.</summary>
    [DataContract]
    public sealed class RemoteVersion
    {
        [DataMember(Name = "version")]    public string Version { get; set; }     // Soll-Version laut Server
        [DataMember(Name = "notes")]      public string Notes { get; set; }
        [DataMember(Name = "sha256")]     public string Sha256 { get; set; }
        [DataMember(Name = "coreSha256")] public string CoreSha256 { get; set; }
    }
}
