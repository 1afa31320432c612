using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ModMenuManager.Core
{
    /// <summary>Katalog der bekannten Modmenüs: Downloads vom Server und Vorlagen aus Code.</summary>
    public static class Catalog
    {
        /// <summary>Die Einträge; die Adressen folgen <see cref="Account.BaseUrl"/>.</summary>
        public static List<CatalogEntry> Entries
        {
            // The list is built again on every read, so the addresses follow the current base
            // address and changes to a returned list never reach later reads.
            get
            {
                // A trailing slash on the base address is dropped first, so exactly one slash
                // comes before "menus/".
                string menus = Account.BaseUrl.TrimEnd('/') + "/menus/";
                return new List<CatalogEntry>
                {
                    new CatalogEntry
                    {
                        Id = "phantom-repo", Name = "Phantom Menu (R.E.P.O.)", ExeName = "REPO", Loader = ModLoader.BepInEx,
                        FolderName = "PhantomMenu", VersionUrl = menus + "phantom-repo",
                        Description = "Das Phantom-Menü für R.E.P.O. – öffnet sich im Spiel mit Einfg.",
                        Files =
                        {
                            new CatalogFile { Url = menus + "phantom-repo/PhantomMenu.dll", FileName = "PhantomMenu.dll", ShaKey = "sha256" },
                            new CatalogFile { Url = menus + "phantom-repo/PhantomMenu.Core.bin", FileName = "PhantomMenu.Core.bin", ShaKey = "coreSha256" },
                        },
                        StaleFiles = new[] { "PhantomMenu.pdb" },
                        Features = new[] { "Gottmodus", "Unendliche Ausdauer", "Teleport zum Ausgang", "Gegenstände anzeigen" },
                        Changes = new[] { "Menü schneller geladen", "Fehler beim Teleport behoben" },
                        Controls = "Einfg: Menü öffnen/schließen\nPfeiltasten: wählen\nEnter: ausführen",
                    },
                    new CatalogEntry
                    {
                        Id = "phantom-bo2zm", Name = "Phantom Menu (BO2 Zombies)", Loader = ModLoader.Plutonium, Version = "1.0",
                        Description = "Ein einfaches GSC-Menü für Black Ops 2 Zombies, als eigener Mod angelegt – im Editor änderbar.",
                        Template = Bo2Template,
                        Features = new[] { "Gottmodus", "+10000 Punkte", "Volle Munition" },
                        Changes = new[] { "Erste Version" },
                        Controls = "Numpad 0: Menü öffnen/schließen\nNumpad 8 / Numpad 2: hoch/runter\nNumpad 5: auswählen",
                    },
                };
            }
        }

        public static List<CatalogEntry> For(GameInfo g) { return Entries.Where(e => e.Matches(g)).ToList(); }

        /// <summary>Numerisch, Teil für Teil: "1.10" &gt; "1.9", "1.2" = "1.2.0".</summary>
        public static int CompareVersions(string a, string b)
        {
            var x = Parts(a); var y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                // Missing parts count as 0. "1.10" against "1.9" compares 10 with 9, and "1.2"
                // against "1.2.0" compares 0 with 0.
                int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (c != 0) return c;
            }
            return 0;
        }

        static int[] Parts(string v)
        {
            // Null becomes one part 0, and leading v's are dropped. Each part keeps only its
            // leading digits: "v1.3-rc" gives [1,3], and "beta" gives [0].
            return (v ?? "").Trim().TrimStart('v', 'V').Split('.')
                .Select(p => { int n; return int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out n) ? n : 0; }).ToArray();
        }

        public static async Task<RemoteVersion> GetRemoteVersion(CatalogEntry e)
        {
            // Templates have no server, so their version comes from the code.
            if (e.IsTemplate) return new RemoteVersion { Version = e.Version };
            return Json.Parse<RemoteVersion>(await Downloader.GetString(e.VersionUrl).ConfigureAwait(false));
        }

        /// <summary>Installierte Version; null = nicht installiert, "älter" = installiert, Version unbekannt.</summary>
        public static string InstalledVersion(GameInfo g, CatalogEntry e)
        {
            var m = Installed(g, e);
            if (m == null) return null;
            // A template's version lives in its marker. For a downloaded menu it comes from the
            // mod itself.
            var v = e.IsTemplate ? ModStore.ReadMarker(m.Path)?.TemplateVersion : m.Version;
            // Installed with no recorded version gives the "älter" marker, which IsOutdated always
            // treats as due.
            return string.IsNullOrEmpty(v) ? "älter" : v;
        }

        /// <summary>Update fällig: installiert ist "älter" oder die Server-Version ist höher.</summary>
        public static bool IsOutdated(string have, string remoteVersion)
        {
            // "älter" would parse as version 0, so without this check a remote "0" would not count
            // as newer.
            return have == "älter" || CompareVersions(remoteVersion, have) > 0;
        }

        static ModEntry Installed(GameInfo g, CatalogEntry e)
        {
            // Templates become custom mods, so they are found by their CustomId, not by file name.
            if (e.IsTemplate) return ModStore.List(g).FirstOrDefault(m => m.CustomId == e.Id);
            // Non-templates are found by folder name, or by the first file's name without
            // extension, so Files[0] must be the main file.
            return ModStore.Find(g, g.ModsAsFolders ? e.FolderName : Path.GetFileNameWithoutExtension(e.Files[0].FileName));
        }

        /// <summary>Installieren oder aktualisieren.</summary>
        public static async Task Install(GameInfo g, CatalogEntry e)
        {
            // The template build runs on a worker thread, so the awaiting caller is not held up.
            if (e.IsTemplate) { await Task.Run(() => InstallTemplate(g, e)).ConfigureAwait(false); return; }

            var remote = await GetRemoteVersion(e).ConfigureAwait(false);
            // The temp folder is per entry Id, so two installs of the same entry share it.
            var tmp = Path.Combine(Path.GetTempPath(), "ModMenuManager", e.Id);
            foreach (var f in e.Files)
            {
                var file = Path.Combine(tmp, f.FileName);
                await Downloader.DownloadFile(f.Url, file).ConfigureAwait(false);
                // Any other ShaKey, or no server answer, leaves the expected hash null. The
                // comparison then fails, so every file needs a known key and a hash from the
                // server.
                var want = f.ShaKey == "sha256" ? remote?.Sha256 : f.ShaKey == "coreSha256" ? remote?.CoreSha256 : null;
                // Sha256 returns lowercase hex. Case is ignored, so the server may send uppercase.
                if (!string.Equals(Sha256(file), want, StringComparison.OrdinalIgnoreCase))
                    throw new UserMessageException("Die Prüfsumme von „" + f.FileName + "“ stimmt nicht – " + e.Name + " wurde nicht installiert.");
            }

            // Erst wenn alle Dateien stimmen, wird etwas im Spielordner geändert.
            var existing = Installed(g, e);
            // Folder mode reuses the existing folder or creates PluginsDir\FolderName. File mode
            // writes next to the existing file, or else into PluginsDir.
            var dir = g.ModsAsFolders ? existing?.Path ?? Path.Combine(g.PluginsDir, e.FolderName)
                    : existing != null ? Path.GetDirectoryName(existing.Path) : g.PluginsDir;
            Directory.CreateDirectory(dir);
            // Stale files are deleted before the copy, so only the listed files remain.
            foreach (var s in e.StaleFiles) ModStore.DeletePermanently(Path.Combine(dir, s));
            foreach (var f in e.Files) File.Copy(Path.Combine(tmp, f.FileName), Path.Combine(dir, f.FileName), true);
            // A failed cleanup of the temp folder is ignored, because the install has already
            // succeeded.
            try { Directory.Delete(tmp, true); } catch { }
            // The marker goes on the folder in folder mode, otherwise on the first file.
            ModStore.WriteMarker(g.ModsAsFolders ? dir : Path.Combine(dir, e.Files[0].FileName), new ModMarker { Name = e.Name });
        }

        // Eine Vorlage wird eigener Mod dieses Spiels: gespeichert, gebaut und installiert.
        static void InstallTemplate(GameInfo g, CatalogEntry e)
        {
            // An existing mod with this Id is reused, but its files are always replaced by the
            // template.
            var mod = CustomModStore.Get(e.Id) ?? new CustomMod { Id = e.Id, Name = e.Name };
            mod.GameFolder = g.Folder;
            mod.Files = new List<SourceFile> { new SourceFile { Name = "Menu" + g.ModExt, Text = e.Template } };
            var r = CodeBuilder.Build(g, mod, true);
            if (!r.Success)
                throw new UserMessageException("Die Vorlage ließ sich nicht bauen: " + r.Errors.First().Message);
            mod.LastBuilt = DateTime.Now;
            CustomModStore.Save(mod);
            // Finds the mod through the marker the build wrote with this CustomId, then rewrites
            // that marker to add the template version.
            ModStore.WriteMarker(Installed(g, e).Path, new ModMarker { CustomId = mod.Id, Name = mod.Name, TemplateVersion = e.Version });
        }

        public static string Sha256(string file)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Assembly-Name einer .NET-DLL; null für jede andere Datei.</summary>
        public static string AssemblyName(string file)
        {
            // Files that are not .NET assemblies make GetAssemblyName throw. Every failure gives
            // null.
            try { return System.Reflection.AssemblyName.GetAssemblyName(file).Name; }
            catch { return null; }
        }

        /// <summary>
        /// Verbatim string: each "" is one quote in the script. Moving up from position 0 gives (0
        /// + 3 - 1) % 3 = 2, so the menu wraps.
        /// </summary>
        const string Bo2Template = @"// Phantom Menu für Black Ops 2 Zombies (Plutonium).
// Steuerung über die Numpad-Tasten, die der Manager beim Start in bindings_zm.bdg einträgt.
#include maps\mp\_utility;
#include common_scripts\utility;
#include maps\mp\zombies\_zm_utility;

init()
{
    level thread onplayerconnect();
}

onplayerconnect()
{
    for ( ;; )
    {
        level waittill( ""connected"", player );
        player thread onplayerspawned();
    }
}

onplayerspawned()
{
    self endon( ""disconnect"" );
    self waittill( ""spawned_player"" );
    self.menu_open = false;
    self.menu_pos = 0;
    self.god = false;
    self iprintln( ""^5Phantom Menu: ^7Numpad 0 oeffnet das Menue"" );
    self thread menuloop();
}

menuloop()
{
    self endon( ""disconnect"" );
    options = array( ""Gottmodus"", ""+10000 Punkte"", ""Volle Munition"" );
    for ( ;; )
    {
        if ( self changeseatbuttonpressed() )
        {
            self.menu_open = !self.menu_open;
            self showmenu( options );
            wait 0.3;
        }
        else if ( self.menu_open && self actionslotonebuttonpressed() )
        {
            self.menu_pos = ( self.menu_pos + options.size - 1 ) % options.size;
            self showmenu( options );
            wait 0.2;
        }
        else if ( self.menu_open && self actionslottwobuttonpressed() )
        {
            self.menu_pos = ( self.menu_pos + 1 ) % options.size;
            self showmenu( options );
            wait 0.2;
        }
        else if ( self.menu_open && self fragbuttonpressed() )
        {
            self runoption( self.menu_pos );
            wait 0.3;
        }
        wait 0.05;
    }
}

showmenu( options )
{
    if ( !self.menu_open )
    {
        self iprintln( ""^5Menue geschlossen"" );
        return;
    }
    self iprintln( ""^5> "" + options[ self.menu_pos ] + "" ^7(Numpad 8/2, 5 = waehlen)"" );
}

runoption( pos )
{
    if ( pos == 0 )
    {
        self.god = !self.god;
        if ( self.god )
            self enableinvulnerability();
        else
            self disableinvulnerability();
        self iprintln( ""Gottmodus: "" + self.god );
    }
    else if ( pos == 1 )
        self.score += 10000;
    else if ( pos == 2 )
        self givemaxammo( self getcurrentweapon() );
}
";
    }
}
