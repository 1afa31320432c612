/*
 * Plain data and exception types shared by the core code. ModEntry describes one mod found on
 * disk, and ModMarker is the serializable record written into the folders of self-made mods. The
 * two exceptions carry messages meant to be shown to the user.
 */
using System;
using System.Collections.Generic;

namespace ModMenuManager.Core
{
    /// <summary>Ein Mod – eine Datei oder ein Ordner.</summary>
    public sealed class ModEntry
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        /// <summary>Ordner bzw. Datei auf der Platte.</summary>
        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public bool Enabled { get; set; }
        public List<string> Dlls { get; set; } = new List<string>();
        /// <summary>Bei von uns erstellten Mods gesetzt.</summary>
        public string CustomId { get; set; }
        /// <summary>
        /// A mod counts as self-made as soon as CustomId holds any non-empty value.
        /// </summary>
        public bool IsCustom { get { return !string.IsNullOrEmpty(CustomId); } }
        public DateTime Changed { get; set; }
        /// <summary>
        /// This is the last path segment, which is the folder or file name itself.
        /// </summary>
        public string FolderName { get { return System.IO.Path.GetFileName(Path); } }
    }

    /// <summary>
    /// Only members marked DataMember are serialized, and all three properties here are marked.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public sealed class ModMarker
    {
        [System.Runtime.Serialization.DataMemberAttribute] public string CustomId { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute] public string Name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute] public string TemplateVersion { get; set; }
    }

    public sealed class ModExistsException : Exception
    {
        /// <summary>
        /// The conflicting name is kept separately, so callers can use it apart from the finished
        /// message text.
        /// </summary>
        public string ModName { get; }
        public ModExistsException(string name)
            : base("Ein Modmenü namens „" + name + "“ ist schon installiert.") { ModName = name; }
    }

    /// <summary>Eine Meldung, die dem Nutzer gehört (kein Programmfehler)</summary>
    public sealed class UserMessageException : Exception
    {
        public UserMessageException(string msg) : base(msg) { }
    }
}
