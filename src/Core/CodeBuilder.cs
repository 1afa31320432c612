/*
 * Compiles user-pasted C# into a plugin DLL for a Mono Unity game and can install it into the mod
 * loader's folder. Build checks the game, parses each non-blank file and wraps loose members into
 * a MonoBehaviour, then compiles against the assemblies References collects. Analyze then decides
 * whether the code already has a loader entry class or needs a generated BepInEx plugin or
 * MelonLoader mod to host the MonoBehaviours it found. The compilation is rebuilt after the trees
 * change, gets declarations from SupportTree and global usings from FixMissingUsings, and is
 * emitted to memory, with diagnostics collected in the BuildResult. Install or InstallMelon runs
 * only after a successful emit with install set; RefCache is the only shared state and is read and
 * written under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

namespace ModMenuManager.Core
{
    /// <summary>
    /// "Eigener Code": builds the source code the user pasted in into an
    /// in-memory plugin (Roslyn), finds the entry points and installs the
    /// result so the game loads it like any other mod.
    /// </summary>
    public static class CodeBuilder
    {
        /// <summary>
        /// File path given to every syntax tree this class generates, so diagnostics in generated
        /// code are reported under this name rather than under a user file.
        /// </summary>
        private const string GeneratedFile = "<automatisch>";

        // Unity lifecycle methods the generated plugin drives for MonoBehaviours.
        private static readonly string[] UnityMessages =
            { "Awake", "Start", "Update", "LateUpdate", "FixedUpdate", "OnGUI", "OnEnable" };

        // Often-used namespaces; we only auto-add the ones that actually match the
        // compilation's reference set (a frequent cause of CS0246 for pasted snippets).
        private static readonly string[] CandidateUsings =
        {
            "System", "System.Collections", "System.Collections.Generic", "System.Linq",
            "System.Reflection", "System.IO", "System.Text",
            "UnityEngine", "UnityEngine.SceneManagement", "UnityEngine.UI", "UnityEngine.InputSystem", "TMPro",
            "BepInEx", "BepInEx.Configuration", "BepInEx.Logging",
            "HarmonyLib",
            "Photon.Pun", "Photon.Realtime"
        };

        /// <summary>
        /// Shared by every ParseText call here, so user, generated, support and using trees are all
        /// parsed with the same language version and documentation mode.
        /// </summary>
        private static readonly CSharpParseOptions ParseOptions =
            new CSharpParseOptions(LanguageVersion.Latest, documentationMode: DocumentationMode.Parse);

        // The reference list depends only on the files found; cache it keyed by
        // their paths and timestamps so the assemblies aren't re-opened on every build.
        private static readonly Dictionary<string, List<MetadataReference>> RefCache =
            new Dictionary<string, List<MetadataReference>>();

        /// <summary>
        /// Throws a UserMessageException for the first failing precondition, checked in this order:
        /// IL2CPP runtime, missing Managed folder, loader not installed. Build relies on it for a
        /// non-null ManagedDir, which References later dereferences with the ! operator.
        /// </summary>
        public static void CheckGame(GameInfo g)
        {
            if (g.Runtime == GameRuntime.Il2Cpp)
            {
                throw new UserMessageException("„" + g.Name + "“ ist ein IL2CPP-Spiel. Eigener Code kann hier nur für Mono-Unity-Spiele (wie R.E.P.O.) gebaut werden.");
            }
            if (g.ManagedDir == null || !Directory.Exists(g.ManagedDir))
            {
                throw new UserMessageException("Im Spielordner fehlt der Ordner „…_Data\\Managed“ – ist das wirklich ein Unity-Spiel?");
            }
            if (!g.LoaderInstalled)
            {
                throw new UserMessageException("Bitte zuerst " + g.LoaderName + " installieren (Knopf oben).");
            }
        }

        /// <summary>
        /// Builds the mod and, if <c>install</c> is true, writes it into the game
        /// folder. Scripts and Lua mods are dispatched to their own builders.
        /// </summary>
        public static BuildResult Build(GameInfo g, CustomMod mod, bool install, bool overwriteForeign = false)
        {
            // Script and Lua games are dispatched before CheckGame runs, so the Mono and loader
            // checks apply only to compiled C# mods.
            if (g.IsScript) return ScriptBuilder.Build(g, mod, install, overwriteForeign);
            if (g.IsLua) return LuaBuilder.Build(g, mod, install, overwriteForeign);
            CheckGame(g);
            var result = new BuildResult();
            // Blank files are dropped here, so the index i below counts positions in the filtered
            // list. With files [A, blank, C], C is the second entry: if it has no name it becomes
            // "Code2.cs", and its wrapper class gets the suffix 2.
            var userFiles = mod.Files.Where(f => !string.IsNullOrWhiteSpace(f.Text)).ToList();
            if (userFiles.Count == 0)
            {
                throw new UserMessageException("Es ist noch kein Code eingefügt.");
            }

            string safeName = ModStore.SafeName(mod.Name);
            string asmName = Identifier(mod.Name);
            string projectName = "MMM_" + asmName;
            // For a mod named "Mein Menü" with Id 5, Identifier gives "Mein_Menu", so projectName
            // is "MMM_Mein_Menu" and guid is "modmenumanager.mein_menu.5".
            string guid = "modmenumanager." + asmName.ToLowerInvariant() + "." + mod.Id;

            var trees = new List<SyntaxTree>();
            for (int i = 0; i < userFiles.Count; i++)
            {
                string file = string.IsNullOrWhiteSpace(userFiles[i].Name) ? "Code" + (i + 1) + ".cs" : userFiles[i].Name;
                var parsed = CSharpSyntaxTree.ParseText(userFiles[i].Text, ParseOptions, file, Encoding.UTF8);
                // Each file gets its own wrapper class name ("<asm>Menu", "<asm>Menu2", …), so
                // wrapping loose members in several files cannot declare the same class twice.
                trees.Add(WrapLooseMembers(parsed, asmName + "Menu" + (i == 0 ? "" : (i + 1).ToString()), file, result));
            }
            // safeName is passed so that earlier output of this same mod is not referenced by the
            // build that replaces it.
            var refs = References(g, safeName);
            // MetadataImportOptions.All imports non-public members of the referenced assemblies so
            // they can be bound, and the desktop identity comparer handles .NET Framework assembly
            // unification. The suppressed ids cover reference version-mismatch warnings, conflicts
            // between source and imported types, unnecessary usings, and unused or never-assigned
            // fields.
            var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: OptimizationLevel.Release,
                allowUnsafe: true,
                assemblyIdentityComparer: DesktopAssemblyIdentityComparer.Default,
                metadataImportOptions: MetadataImportOptions.All,
                specificDiagnosticOptions: new Dictionary<string, ReportDiagnostic>
                {
                    { "CS1701", ReportDiagnostic.Suppress }, { "CS1702", ReportDiagnostic.Suppress },
                    { "CS0436", ReportDiagnostic.Suppress }, { "CS8019", ReportDiagnostic.Suppress },
                    { "CS0169", ReportDiagnostic.Suppress }, { "CS0649", ReportDiagnostic.Suppress },
                    { "CS0414", ReportDiagnostic.Suppress }
                });
            // Let the pasted code use internal members of the game's assemblies.
            options = IgnoreAccessibility(options);
            // This compilation is only used for checks and analysis. It is rebuilt below after
            // the trees change.
            var compilation = CSharpCompilation.Create(projectName, trees, refs, options);

            // A missing MonoBehaviour type means the references contain no usable UnityEngine, so
            // nothing else could bind and the build stops here.
            if (compilation.GetTypeByMetadataName("UnityEngine.MonoBehaviour") == null)
            {
                throw new UserMessageException("UnityEngine.dll wurde im Spielordner nicht gefunden – ist das ein Unity-Spiel?");
            }

            // Support declarations: cross-assembly internals access and C#9 records.
            compilation = compilation.AddSyntaxTrees(SupportTree(compilation, refs));

            // Only the user trees are walked, but the compilation passed in also holds the support
            // tree, so attributes and symbols bind against the full reference set.
            var an = Analyze(compilation, trees, g.IsMelon);

            List<INamedTypeSymbol> plugins = an.Plugins;
            List<INamedTypeSymbol> behaviours = an.Behaviours;

            // Three paths: a finished MelonLoader mod (with MelonLoader, Analyze treats MelonBase
            // subclasses as plugins), a finished BepInEx plugin, or no entry class, in which case
            // a host class is generated.
            if (plugins.Count > 0 && g.IsMelon)
            {
                foreach (var p in plugins) result.Detected.Add("Fertiger MelonLoader-Mod: " + p.Name);
                // Only assembly-level attributes of the user code are checked, matched by
                // attribute class name.
                bool hasInfo = compilation.Assembly.GetAttributes().Any(a => a.AttributeClass?.Name == "MelonInfoAttribute");
                if (!hasInfo)
                {
                    // Only the first detected mod class is named in the added MelonInfo, with
                    // version "1.0.0".
                    string pref = plugins[0].ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                    trees.Add(CSharpSyntaxTree.ParseText(
                        "[assembly: global::MelonLoader.MelonInfo(typeof(" + pref + "), \"" + Escape(mod.Name) +
                        "\", \"1.0.0\", \"ModMenu-Manager\")]", ParseOptions, GeneratedFile, Encoding.UTF8));
                    result.Notes.Add("Fehlendes [assembly: MelonInfo]-Attribut automatisch ergänzt.");
                }
            }
            else if (plugins.Count > 0)
            {
                foreach (var p in plugins) result.Detected.Add("Fertiges BepInEx-Plugin: " + p.Name);
                // Add a missing [BepInPlugin] attribute instead of a second plugin.
                var missingAttr = plugins.Where(p => !p.GetAttributes().Any(a => a.AttributeClass?.Name == "BepInPlugin")).ToList();
                if (missingAttr.Count > 0)
                {
                    // Trees without a matching class come back unchanged. Changed trees are new
                    // objects, which is one reason the compilation is recreated further down.
                    trees = trees.Select(t => AddPluginAttribute(t, missingAttr, guid, mod.Name)).ToList();
                    result.Notes.Add("Fehlendes [BepInPlugin]-Attribut automatisch ergänzt.");
                }
                // A plain text search over all trees; finding none of the patterns only adds a
                // warning note, and the build goes on.
                if (an.HasHarmony && !trees.Any(t => Regex.IsMatch(t.ToString(), @"\bPatchAll\s*\(|\.Patch\s*\(|CreateAndPatchAll")))
                {
                    result.Notes.Add("Achtung: Harmony-Patches gefunden, aber im Plugin wird nirgends PatchAll() aufgerufen – die Patches wirken dann nicht.");
                }
            }
            else
            {
                // Lists each behaviour with the Unity messages it declares, in UnityMessages
                // order, e.g. "MonoBehaviour „Menu“ (Start, OnGUI)".
                foreach (var b in behaviours)
                    result.Detected.Add("MonoBehaviour „" + b.Name + "“ (" + string.Join(", ",
                        UnityMessages.Where(m => b.GetMembers(m).Any())) + ")");
                if (an.HasHarmony) result.Detected.Add("Harmony-Patches");

                // With no behaviour and no Harmony patch there is nothing to start, so the result
                // holds MMM001 plus compile errors only (warnings are left out) and returns before
                // emit, leaving Assembly unset.
                if (behaviours.Count == 0 && !an.HasHarmony)
                {
                    result.Messages.Add(new BuildMessage
                    {
                        IsError = true,
                        Code = "MMM001",
                        Message = "Kein Einstiegspunkt gefunden.",
                        Hint = "Der Code braucht eine Klasse mit OnGUI/Update/Start (MonoBehaviour), ein BepInEx-Plugin (BaseUnityPlugin) oder Harmony-Patches. Einzelne Methoden wie „void OnGUI() { … }“ gehen auch."
                    });
                    AddDiagnostics(result, compilation.GetDiagnostics(), errorsOnly: true);
                    return result;
                }

                // Only the BepInEx generator receives the Harmony flag, and only when the
                // HarmonyLib.Harmony type resolves; the generated MelonLoader class contains no
                // Harmony call.
                string gen = g.IsMelon
                    ? GeneratedMelon(mod.Name, behaviours)
                    : GeneratedPlugin(guid, mod.Name, behaviours, an.HasHarmony && compilation.GetTypeByMetadataName("HarmonyLib.Harmony") != null);
                result.GeneratedCode = gen;
                result.Notes.Add((g.IsMelon ? "MelonLoader-Mod" : "BepInEx-Plugin") + " automatisch erzeugt, das " +
                    (behaviours.Count > 0 ? string.Join(", ", behaviours.Select(b => b.Name)) + " beim Spielstart lädt" : "die Harmony-Patches aktiviert") + ".");
                trees.Add(CSharpSyntaxTree.ParseText(gen, ParseOptions, GeneratedFile, Encoding.UTF8));
            }

            // Rebuilt from the current trees, so replaced or added trees are used and the earlier
            // support tree is dropped; the fresh SupportTree call therefore finds no copy of its
            // attribute declaration.
            compilation = CSharpCompilation.Create(projectName, trees, refs, options);
            compilation = compilation.AddSyntaxTrees(SupportTree(compilation, refs));

            // Missing using-lines are the most common cause of "CS0246: could not be
            // found" — add the usual Unity/BepInEx ones that resolve, and compare.
            compilation = FixMissingUsings(compilation, result);

            // The DLL is emitted into memory only; nothing touches the game folder unless the emit
            // succeeds and no error is recorded in result.
            using (var ms = new MemoryStream())
            {
                EmitResult emit = compilation.Emit(ms);
                AddDiagnostics(result, emit.Diagnostics, errorsOnly: false);
                result.Success = emit.Success && !result.Errors.Any();
                if (result.Success)
                {
                    // These bytes are what Install and InstallMelon write, which is why they can
                    // use result.Assembly with the ! operator.
                    result.Assembly = ms.ToArray();
                }
                else return result;
            }

            // Installing is optional, so the same path also serves a check-only build that reports
            // diagnostics and generated code.
            if (install)
            {
                if (g.IsMelon)
                {
                    InstallMelon(g, mod, result, safeName, overwriteForeign);
                }
                else
                {
                    Install(g, mod, result, safeName, overwriteForeign);
                }
            }
            return result;
        }

        // MelonLoader: the DLL goes straight into the mods folder, with a marker
        // so it can be found again on the next build.
        private static void InstallMelon(GameInfo g, CustomMod mod, BuildResult result, string safeName, bool overwriteForeign)
        {
            // Finds this mod's earlier DLL through its marker (CustomId). A renamed mod moves
            // within that DLL's folder: renaming A to B gives target ".../B.dll". Another mod's
            // B.dll there stops the build with ModExistsException unless overwriteForeign is set;
            // otherwise it is removed, and so is the old A.dll.
            var existing = ModStore.List(g).FirstOrDefault(m => m.CustomId == mod.Id && !m.IsFolder);
            string target;
            if (existing != null)
            {
                target = Path.Combine(Path.GetDirectoryName(existing.Path)!, safeName + ".dll");
                if (!string.Equals(target, existing.Path, StringComparison.OrdinalIgnoreCase))
                {
                    // The conflict is matched by file name only, across every listed mod.
                    var onConflict = ModStore.List(g).FirstOrDefault(m =>
                        string.Equals(Path.GetFileName(m.Path), safeName + ".dll", StringComparison.OrdinalIgnoreCase));
                    if (onConflict != null && !overwriteForeign)
                    {
                        throw new ModExistsException(onConflict.Name);
                    }
                    if (onConflict != null) ModStore.Remove(g, onConflict);
                    ModStore.Remove(g, existing);
                }
            }
            else
            {
                // No earlier build exists, so ModStore.PrepareFileTarget supplies the path and
                // applies overwriteForeign.
                target = ModStore.PrepareFileTarget(g, safeName + ".dll", overwriteForeign);
            }

            // The running game locks the DLL, so writing it fails until the game is closed.
            try
            {
                // The exception filter only turns an IOException into the "close the game" message
                // while the game process is running; any other IOException propagates unchanged.
                File.WriteAllBytes(target, result.Assembly!);
            }
            catch (IOException) when (g.IsProcessRunning())
            {
                throw new UserMessageException("Das Spiel läuft gerade und hält das alte Modmenü fest. Bitte schließe das Spiel und baue nochmal.");
            }
            // The marker is written after the DLL, and its CustomId is how the next build's
            // ModStore.List lookup finds this file again.
            ModStore.WriteMarker(target, new ModMarker { CustomId = mod.Id, Name = mod.Name });
            result.OutputPath = target;
        }

        /// <summary>
        /// Generates a MelonMod plus its MelonInfo attribute. The host GameObject is created in
        /// OnSceneWasLoaded, and each AddComponent has its own try/catch, so one failing behaviour
        /// is logged and the rest still start. With no behaviours, the override body stays empty.
        /// </summary>
        private static string GeneratedMelon(string name, List<INamedTypeSymbol> behaviours)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[assembly: global::MelonLoader.MelonInfo(typeof(__ModMenuManagerMod), \"" + Escape(name) + "\", \"1.0.0\", \"ModMenu-Manager\")]");
            sb.AppendLine("internal sealed class __ModMenuManagerMod : global::MelonLoader.MelonMod");
            sb.AppendLine("{");
            sb.AppendLine("    internal static global::UnityEngine.GameObject Host;");
            sb.AppendLine("    public override void OnInitializeMelon() { LoggerInstance.Msg(\"" + Escape(name) + " (ModMenu-Manager) geladen.\"); }");
            // The host is created once on the first scene load and survives later scene loads.
            sb.AppendLine("    public override void OnSceneWasLoaded(int buildIndex, string sceneName)");
            sb.AppendLine("    {");
            if (behaviours.Count > 0)
            {
                // Host is static, so after the first scene load every later OnSceneWasLoaded
                // returns here and components are not added twice.
                sb.AppendLine("        if (Host != null) return;");
                sb.AppendLine("        Host = new global::UnityEngine.GameObject(\"ModMenuManager_" + Escape(name) + "\");");
                sb.AppendLine("        global::UnityEngine.Object.DontDestroyOnLoad(Host);");
                // HideAndDontSave keeps the host out of the scene hierarchy and out of saved
                // scenes; DontDestroyOnLoad above keeps it alive across scene changes.
                sb.AppendLine("        Host.hideFlags = global::UnityEngine.HideFlags.HideAndDontSave;");
                foreach (var b in behaviours)
                {
                    // The fully qualified "global::" name compiles no matter which namespace or
                    // nesting the behaviour has.
                    var bType = b.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                    sb.AppendLine("        try { Host.AddComponent<" + bType + ">(); }");
                    sb.AppendLine("        catch (global::System.Exception e) { LoggerInstance.Error(\"" + Escape(b.Name) + " konnte nicht gestartet werden: \" + e); }");
                }
            }
            sb.AppendLine("    }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        // BepInEx: the mod lives in its own plugin folder, together with a copy of its source code.
        private static void Install(GameInfo g, CustomMod mod, BuildResult result, string safeName, bool overwriteForeign)
        {
            // Looks up this mod by CustomId first and falls back to any mod named safeName. Its
            // folder is reused only if it is a folder belonging to this mod. Example: an enabled
            // folder "PluginsDir/Old" for a mod now called "New" is moved to "PluginsDir/New",
            // unless that folder already exists.
            var existing = ModStore.List(g).FirstOrDefault(m => m.CustomId == mod.Id) ?? ModStore.Find(g, safeName);
            string folder;
            if (existing != null && existing.CustomId == mod.Id && existing.IsFolder)
            {
                folder = existing.Path;
                string want = Path.Combine(existing.Enabled ? g.PluginsDir : g.DisabledDir, safeName);
                if (!string.Equals(folder, want, StringComparison.OrdinalIgnoreCase) && !Directory.Exists(want))
                {
                    Directory.Move(folder, want);
                    folder = want;
                }
            }
            else
            {
                // A match that belongs to another mod, or that is not a folder, counts as a
                // conflict and needs overwriteForeign.
                if (existing != null && !overwriteForeign)
                {
                    throw new ModExistsException(existing.Name);
                }
                folder = ModStore.PrepareTarget(g, safeName, true);
            }
            // Makes sure the folder exists whichever branch chose it; this does nothing if it is
            // already there.
            Directory.CreateDirectory(folder);
            string dll = Path.Combine(folder, safeName + ".dll");
            // The running game locks the DLL, so writing it fails until the game is closed.
            try
            {
                // Every other DLL in the folder is deleted before the write, so a DLL left under
                // an earlier name does not remain beside the new one.
                foreach (var old in Directory.GetFiles(folder, "*.dll").Where(f => !string.Equals(f, dll, StringComparison.OrdinalIgnoreCase)))
                    File.Delete(old);
                File.WriteAllBytes(dll, result.Assembly!);
            }
            catch (IOException) when (g.IsProcessRunning())
            {
                throw new UserMessageException("Das Spiel läuft gerade und hält das alte Modmenü fest. Bitte schließe das Spiel und baue nochmal.");
            }
            // Quellcode.txt gets all mod files, blank ones included, each under a "// ===== name
            // =====" header, followed by the build time.
            File.WriteAllText(Path.Combine(folder, "Quellcode.txt"),
                "Erstellt mit dem ModMenu-Manager am " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + Environment.NewLine + Environment.NewLine +
                string.Join(Environment.NewLine + Environment.NewLine,
                    mod.Files.Select(f => "// ===== " + f.Name + " =====" + Environment.NewLine + f.Text)));
            // The folder marker is what the next build's CustomId lookup relies on, and it keeps
            // References from using this output as a reference.
            ModStore.WriteMarker(folder, new ModMarker { CustomId = mod.Id, Name = mod.Name });
            result.OutputPath = dll;
        }

        /// <summary>
        /// Holds Analyze's findings: whether any HarmonyPatch attribute was seen, classes derived
        /// from the loader base type, and hostable MonoBehaviours.
        /// </summary>
        private sealed class Analysis
        {
            public bool HasHarmony;
            public List<INamedTypeSymbol> Plugins = new List<INamedTypeSymbol>();
            public List<INamedTypeSymbol> Behaviours = new List<INamedTypeSymbol>();
        }

        /// <summary>
        /// Walks every class declaration in the user trees, nested ones included. Harmony detection
        /// runs before the skip checks, so abstract or generic classes still count. The loader base
        /// check wins over MonoBehaviour. A behaviour needs at least one Unity message declared on
        /// the class itself, because GetMembers does not return inherited members, and must be
        /// nameable from outside.
        /// </summary>
        private static Analysis Analyze(CSharpCompilation c, List<SyntaxTree> userTrees, bool melon)
        {
            var a = new Analysis();
            var mb = c.GetTypeByMetadataName("UnityEngine.MonoBehaviour");
            // The base type depends on the loader: MelonBase for MelonLoader, BaseUnityPlugin for
            // BepInEx. If it does not resolve, no class is treated as a plugin.
            var baseType = melon
                ? c.GetTypeByMetadataName("MelonLoader.MelonBase")
                : c.GetTypeByMetadataName("BepInEx.BaseUnityPlugin");

            foreach (var tree in userTrees)
            {
                var model = c.GetSemanticModel(tree);
                foreach (var cls in tree.GetRoot().DescendantNodes().OfType<ClassDeclarationSyntax>())
                {
                    var sym = model.GetDeclaredSymbol(cls);
                    if (sym == null) continue;
                    // The check reads attribute syntax by name, without binding, so
                    // "HarmonyPatch", "HarmonyPatchAttribute" and "HarmonyLib.HarmonyPatch" all
                    // match. Method attributes count only on methods declared directly in the
                    // class.
                    bool declaresHarmony = cls.AttributeLists.SelectMany(l => l.Attributes)
                        .Any(at => Regex.IsMatch(at.Name.ToString(), @"(^|\.)HarmonyPatch(Attribute)?$"))
                        || cls.Members.OfType<MethodDeclarationSyntax>().Any(m => m.AttributeLists.SelectMany(l => l.Attributes)
                            .Any(at => Regex.IsMatch(at.Name.ToString(), @"(^|\.)HarmonyPatch(Attribute)?$")));
                    if (declaresHarmony) a.HasHarmony = true;
                    // Partial classes give one symbol for several declarations; the Contains
                    // checks keep it from being added twice.
                    if (sym.IsAbstract || sym.IsGenericType || a.Plugins.Contains(sym) || a.Behaviours.Contains(sym)) continue;
                    if (baseType != null && InheritsFrom(sym, baseType))
                    {
                        a.Plugins.Add(sym);
                    }
                    else if (mb != null && InheritsFrom(sym, mb) && UnityMessages.Any(m => sym.GetMembers(m).Any()) && !IsNestedPrivate(sym))
                    {
                        a.Behaviours.Add(sym);
                    }
                }
            }
            return a;
        }

        // Private/protected nested types cannot be named outside their parent,
        // so a generated Host.AddComponent<Parent.Nested>() would not compile.
        private static bool IsNestedPrivate(INamedTypeSymbol s)
        {
            // Walks the type and its containing types; a private or protected type at any level
            // makes the whole chain unnameable from the generated class. Example: public Outer {
            // private Inner : MonoBehaviour } returns true for Inner.
            for (var t = s; t != null; t = t.ContainingType)
            {
                if (t.DeclaredAccessibility == Accessibility.Private || t.DeclaredAccessibility == Accessibility.Protected) return true;
            }
            return false;
        }

        private static bool InheritsFrom(INamedTypeSymbol t, INamedTypeSymbol baseType)
        {
            // Starts at the direct base type, so a type never counts as inheriting from itself;
            // symbols are compared with SymbolEqualityComparer.Default.
            for (var b = t.BaseType; b != null; b = b.BaseType)
            {
                if (SymbolEqualityComparer.Default.Equals(b, baseType)) return true;
            }
            return false;
        }

        /// <summary>
        /// Lets users paste bare "fields + methods + Start/Update" without a
        /// class wrapper: such members become one MonoBehaviour class.
        /// </summary>
        private static SyntaxTree WrapLooseMembers(SyntaxTree tree, string className, string fileName, BuildResult result)
        {
            // Collects the top-level members, from the first to the last, that can become class
            // members. The tree is returned unchanged if a namespace lies inside that range, or if
            // any global statement is something other than a local function or local declaration.
            // Inside the class body the same text then parses as methods and fields.
            var root = (CompilationUnitSyntax)tree.GetRoot();
            var loose = root.Members.Where(m => m is GlobalStatementSyntax || m is FieldDeclarationSyntax
                || m is MethodDeclarationSyntax || m is PropertyDeclarationSyntax || m is IncompleteMemberSyntax).ToList();
            if (loose.Count == 0) return tree;
            int from = root.Members.IndexOf(loose[0]);
            int to = root.Members.IndexOf(loose[loose.Count - 1]);
            // The wrapped range is copied as text, so any other declaration between the first and
            // last loose member, such as a class, ends up nested inside the generated class.
            if (root.Members.Skip(from).Take(to - from + 1).Any(m => m is BaseNamespaceDeclarationSyntax)) return tree;
            // Loose executable statements cannot become class members; leave them as they are.
            if (loose.OfType<GlobalStatementSyntax>()
                    .Any(s => !(s.Statement is LocalFunctionStatementSyntax) && !(s.Statement is LocalDeclarationStatementSyntax)))
                return tree;
            var text = tree.GetText();
            int start = loose[0].SpanStart;
            TextLine firstLine = text.Lines.GetLineFromPosition(start);
            int end = loose[loose.Count - 1].Span.End;
            var sb = new StringBuilder();
            // Everything before the first loose member's line stays outside the class; using
            // directives are not in root.Members and remain at the top.
            sb.Append(text.ToString(new TextSpan(0, firstLine.Start)));
            sb.Append("public class " + className + " : global::UnityEngine.MonoBehaviour {\n#line " +
                (firstLine.LineNumber + 1) + " \"" + fileName.Replace("\"", "") + "\"\n");
            sb.Append(text.ToString(TextSpan.FromBounds(firstLine.Start, end)));
            sb.Append(" }");
            sb.Append(text.ToString(TextSpan.FromBounds(end, text.Length)));
            result.Notes.Add(fileName + ": Lose Methoden/Felder automatisch in die Klasse „" + className + "“ (MonoBehaviour) gepackt.");
            // The tree is re-parsed under the same file name, so mapped diagnostics still name the
            // user's file.
            return CSharpSyntaxTree.ParseText(sb.ToString(), ParseOptions, fileName, Encoding.UTF8);
        }

        /// <summary>
        /// Prepends a BepInPlugin attribute to the given classes, keeping each
        /// class's leading trivia in front of the new attribute.
        /// </summary>
        private static SyntaxTree AddPluginAttribute(SyntaxTree tree, List<INamedTypeSymbol> types, string guid, string name)
        {
            // A class declaration is matched when its identifier span equals a source location of
            // one of the given symbols in this tree.
            var root = tree.GetRoot();
            var classes = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
                .Where(c => types.Any(t => t.Locations.Any(l => l.SourceTree == tree && l.SourceSpan == c.Identifier.Span))).ToList();
            if (classes.Count == 0) return tree;
            var newRoot = root.ReplaceNodes(classes, (orig, c) =>
            {
                // The number is the class's place among all given types, over every tree, so the
                // first class gets the plain guid and the next ones get ".2", ".3". Example:
                // "modmenumanager.x.5", then "modmenumanager.x.5.2", also in another file.
                int seq = types.FindIndex(t => t.Locations.Any(l => l.SourceTree == tree && l.SourceSpan == orig.Identifier.Span)) + 1;
                // A dummy class is parsed only to get a well-formed attribute list; the trailing
                // space keeps the attribute and the class modifiers apart on the same line.
                string src = "[global::BepInEx.BepInPlugin(\"" + guid + (seq == 1 ? "" : "." + seq) + "\", \"" + Escape(name) + "\", \"1.0.0\")] class X{}";
                AttributeListSyntax al = SyntaxFactory.ParseCompilationUnit(src).DescendantNodes().OfType<AttributeListSyntax>().First().WithTrailingTrivia(SyntaxFactory.Space);
                var leading = c.GetLeadingTrivia();
                return c.WithoutLeadingTrivia().AddAttributeLists(al).WithLeadingTrivia(leading);
            });
            return tree.WithRootAndOptions(newRoot, tree.Options);
        }

        /// <summary>
        /// Generates a BepInEx plugin whose Awake applies the Harmony patches first, then creates
        /// the host GameObject and adds each behaviour, each step inside its own try/catch. Unlike
        /// the MelonLoader version, the host is created in Awake without a null guard.
        /// </summary>
        private static string GeneratedPlugin(string guid, string name, List<INamedTypeSymbol> behaviours, bool harmony)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[global::BepInEx.BepInPlugin(\"" + guid + "\", \"" + Escape(name) + "\", \"1.0.0\")]");
            sb.AppendLine("internal sealed class __ModMenuManagerPlugin : global::BepInEx.BaseUnityPlugin");
            sb.AppendLine("{");
            sb.AppendLine("    internal static global::UnityEngine.GameObject Host;");
            sb.AppendLine("    private void Awake()");
            sb.AppendLine("    {");
            if (harmony)
            {
                // PatchAll scans the built DLL itself, so every HarmonyPatch class in the user
                // code is applied; the plugin guid doubles as the Harmony id.
                sb.AppendLine("        try { new global::HarmonyLib.Harmony(\"" + guid + "\").PatchAll(typeof(__ModMenuManagerPlugin).Assembly); }");
                sb.AppendLine("        catch (global::System.Exception e) { Logger.LogError(\"Harmony-Patches fehlgeschlagen: \" + e); }");
            }
            if (behaviours.Count > 0)
            {
                sb.AppendLine("        Host = new global::UnityEngine.GameObject(\"ModMenuManager_" + Escape(name) + "\");");
                sb.AppendLine("        global::UnityEngine.Object.DontDestroyOnLoad(Host);");
                sb.AppendLine("        Host.hideFlags = global::UnityEngine.HideFlags.HideAndDontSave;");
                foreach (var b in behaviours)
                {
                    // Fully qualify so a nested class that shares its name with the plugin still resolves.
                    var bType = b.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                    sb.AppendLine("        try { Host.AddComponent<" + bType + ">(); }");
                    sb.AppendLine("        catch (global::System.Exception e) { Logger.LogError(\"" + Escape(b.Name) + " konnte nicht gestartet werden: \" + e); }");
                }
            }
            sb.AppendLine("        Logger.LogInfo(\"" + Escape(name) + " (ModMenu-Manager) geladen.\");");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Support declarations: an IgnoresAccessChecksTo attribute for every
        /// non-framework reference, plus the attribute class itself and
        /// IsExternalInit when the references don't already define them.
        /// </summary>
        private static SyntaxTree SupportTree(CSharpCompilation c, List<MetadataReference> refs)
        {
            // Each file reference's name without extension is used as the assembly name. For
            // example "Assembly-CSharp.dll" yields IgnoresAccessChecksTo("Assembly-CSharp"), while
            // names matching the regex, such as "System.Core" or "mscorlib", are skipped.
            var sb = new StringBuilder();
            foreach (string asm in refs.OfType<PortableExecutableReference>().Select(r => Path.GetFileNameWithoutExtension(r.FilePath))
                .Where(n => !Regex.IsMatch(n, @"^(mscorlib|netstandard|System(\..*)?|Microsoft\..*|Mono\..*)$", RegexOptions.IgnoreCase)))
            {
                sb.AppendLine("[assembly: global::System.Runtime.CompilerServices.IgnoresAccessChecksTo(\"" + asm + "\")]");
            }
            // The helper types are declared in System.Runtime.CompilerServices, the namespace
            // under which the compiler and runtime look for them.
            sb.AppendLine("namespace System.Runtime.CompilerServices {");
            // This is a text search over the trees. Both callers pass a fresh compilation that holds
            // no earlier support tree, so the declaration isn't added twice.
            if (!c.SyntaxTrees.Any(t => t.ToString().Contains("class IgnoresAccessChecksToAttribute")))
            {
                sb.AppendLine("  [global::System.AttributeUsage(global::System.AttributeTargets.Assembly, AllowMultiple = true)] internal sealed class IgnoresAccessChecksToAttribute : global::System.Attribute { public IgnoresAccessChecksToAttribute(string assemblyName) { } }");
            }
            // IsExternalInit is declared only when no reference has it, so init accessors and
            // records compile without the type being defined twice.
            if (c.GetTypeByMetadataName("System.Runtime.CompilerServices.IsExternalInit") == null)
            {
                sb.AppendLine("  internal static class IsExternalInit { }");
            }
            sb.AppendLine("}");
            // The "<intern>" path keeps diagnostics from this tree apart from user files and from
            // GeneratedFile.
            return CSharpSyntaxTree.ParseText(sb.ToString(), ParseOptions, "<intern>", Encoding.UTF8);
        }

        // Try each known namespace that exists as a global using; keep it only if
        // it lowers the error count without introducing new ambiguities (CS0104).
        private static CSharpCompilation FixMissingUsings(CSharpCompilation c, BuildResult result)
        {
            // The ids count as missing-name errors: unknown type, unknown name, missing namespace
            // member, missing member, and wrong generic use.
            Func<Diagnostic, bool> missing = d => d.Severity == DiagnosticSeverity.Error &&
                (d.Id == "CS0246" || d.Id == "CS0103" || d.Id == "CS0234" || d.Id == "CS1061" || d.Id == "CS0308");
            // Greedy search: each existing candidate namespace is tried in list order as a global
            // using. It is kept only if the error count drops strictly and no CS0104 appears where
            // none existed. Example: 5 errors from a missing GUI type, adding "UnityEngine" brings
            // it to 1, so it is kept; a later candidate that leaves 1 is dropped. Each try costs a
            // full diagnostics pass.
            var diags = c.GetDiagnostics();
            if (!diags.Any(missing)) return c;
            var added = new List<string>();
            var best = diags.Count(d => d.Severity == DiagnosticSeverity.Error);
            foreach (var ns in CandidateUsings)
            {
                if (!NamespaceExists(c, ns)) continue;
                var t = CSharpSyntaxTree.ParseText("global using " + ns + ";", ParseOptions, "<using " + ns + ">", Encoding.UTF8);
                var next = c.AddSyntaxTrees(t);
                var nextDiags = next.GetDiagnostics();
                int count = nextDiags.Count(d => d.Severity == DiagnosticSeverity.Error);
                if (count < best && !nextDiags.Any(x => x.Id == "CS0104" && !diags.Any(o => o.Id == "CS0104")))
                {
                    c = next; best = count; diags = nextDiags; added.Add(ns);
                    // The loop stops once no missing-name error remains, even if other errors are
                    // still present.
                    if (!diags.Any(missing)) break;
                }
            }
            if (added.Count > 0) result.Notes.Add("Fehlende using-Zeilen automatisch ergänzt: " + string.Join(", ", added));
            return c;
        }

        /// <summary>
        /// Walks the merged global namespace of source and references one segment at a time.
        /// "UnityEngine.UI" needs "UnityEngine" first and then "UI" beneath it.
        /// </summary>
        private static bool NamespaceExists(Compilation c, string ns)
        {
            INamespaceSymbol cur = c.GlobalNamespace;
            foreach (var part in ns.Split('.'))
            {
                var next = cur.GetNamespaceMembers().FirstOrDefault(n => n.Name == part);
                if (next == null) return false;
                cur = next;
            }
            return true;
        }

        /// <summary>
        /// Errors come first, then warnings if errorsOnly is false, each sorted by mapped file and
        /// position. Mapped spans follow the #line directives from WrapLooseMembers, so lines and
        /// columns (1-based, 0 outside source) match the user's text.
        /// </summary>
        private static void AddDiagnostics(BuildResult r, IEnumerable<Diagnostic> diags, bool errorsOnly)
        {
            var wanted = diags
                .Where(d => d.Severity == DiagnosticSeverity.Error || (!errorsOnly && d.Severity == DiagnosticSeverity.Warning))
                .OrderBy(d => d.Severity == DiagnosticSeverity.Error ? 0 : 1).ThenBy(d => d.Location.GetMappedLineSpan().Path).ThenBy(d => d.Location.SourceSpan.Start);
            foreach (var d in wanted)
            {
                // The limit of 200 counts every message already in r, including MMM001 or messages
                // from an earlier call.
                if (r.Messages.Count >= 200) break;
                var span = d.Location.GetMappedLineSpan();
                var msg = new BuildMessage
                {
                    IsError = d.Severity == DiagnosticSeverity.Error,
                    Code = d.Id,
                    Message = d.GetMessage(System.Globalization.CultureInfo.InvariantCulture),
                    File = d.Location.IsInSource ? span.Path : null,
                    Line = d.Location.IsInSource ? span.StartLinePosition.Line + 1 : 0,
                    Column = d.Location.IsInSource ? span.StartLinePosition.Character + 1 : 0,
                    Hint = HintFor(d.Id)
                };
                // Skips an entry with the same code, file, line and message text as one already
                // added.
                if (!r.Messages.Any(m => m.Code == msg.Code && m.Line == msg.Line && m.File == msg.File && m.Message == msg.Message))
                {
                    r.Messages.Add(msg);
                }
            }
        }

        /// <summary>
        /// Maps common compiler ids to a user-facing German hint; any other id gets null.
        /// </summary>
        private static string? HintFor(string id)
        {
            switch (id)
            {
                case "CS0246": return "Typ nicht gefunden – Name falsch geschrieben oder gibt es den in dieser Spielversion nicht?";
                case "CS0103": return "Diesen Namen gibt es hier nicht – Tippfehler oder fehlende Variable?";
                case "CS0117":
                case "CS1061": return "Diese Methode/dieses Feld gibt es nicht – evtl. für eine andere Spielversion geschrieben.";
                case "CS1002": return "Hier fehlt ein Semikolon „;“.";
                case "CS1513": return "Hier fehlt eine schließende Klammer „}“.";
                case "CS1514": return "Hier fehlt eine öffnende Klammer „{“.";
                case "CS1026": return "Hier fehlt eine schließende Klammer „)“.";
                case "CS0266":
                case "CS0029": return "Falscher Datentyp.";
                case "CS1501": return "Falsche Anzahl an Parametern.";
                case "CS0101": return "Diesen Namen gibt es doppelt – wurde der Code zweimal eingefügt?";
                case "CS0116": return "Code steht außerhalb einer Klasse.";
                case "CS8803": return "Lose Anweisungen außerhalb einer Methode – pack sie z. B. in „void Start() { … }“.";
                default: return null;
            }
        }

        /// <summary>
        /// Uses reflection to set the non-public TopLevelBinderFlags property of this options
        /// instance to BinderFlags.IgnoreAccessibility, so accessibility is not enforced during
        /// binding. If the type or property is missing, or the set throws, the error is swallowed
        /// and the options are returned as they were.
        /// </summary>
        private static CSharpCompilationOptions IgnoreAccessibility(CSharpCompilationOptions o)
        {
            // Compiling against the game's own assemblies, the pasted plugin may
            // use the game's internal types (ignoreAccessibility).
            try
            {
                var t = typeof(CSharpCompilation).Assembly.GetType("Microsoft.CodeAnalysis.CSharp.BinderFlags");
                var flags = typeof(CSharpCompilationOptions).GetProperty("TopLevelBinderFlags",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (t != null && flags != null)
                {
                    flags.SetValue(o, Enum.ToObject(t, Convert.ToUInt64(Enum.Parse(t, "IgnoreAccessibility"))));
                }
            }
            catch { }
            return o;
        }

        /// <summary>References the user's C# file compiles against: the game's managed
        /// assemblies, the loader's libraries and the other installed plugins.</summary>
        public static List<MetadataReference> References(GameInfo g, string ownFolderName)
        {
            // Order matters for the dedup below: Managed first, then existing loader lib folders,
            // then plugins. Plugins are searched recursively, leaving out this mod's folder, a DLL
            // named like it, and any DLL marked by this tool, whether the marker is on the file or
            // on its folder.
            var files = new List<string>();
            files.AddRange(Directory.GetFiles(g.ManagedDir!, "*.dll"));
            foreach (var d in g.LoaderLibDirs)
                if (Directory.Exists(d)) files.AddRange(Directory.GetFiles(d, "*.dll"));
            if (Directory.Exists(g.PluginsDir))
            {
                // Other installed plugins, so the user's code can use them. Our own
                // output and mods built here (they carry a marker) are left out.
                files.AddRange(Directory.GetFiles(g.PluginsDir, "*.dll", SearchOption.AllDirectories)
                    .Where(f => !f.StartsWith(Path.Combine(g.PluginsDir, ownFolderName) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(Path.GetFileNameWithoutExtension(f), ownFolderName, StringComparison.OrdinalIgnoreCase)
                        && ModStore.ReadMarker(Path.GetDirectoryName(f)!) == null
                        && ModStore.ReadMarker(f) == null));
            }
            // The key joins "path:ticks" for every file with "|", so adding, removing or rewriting
            // a DLL changes the key, and a file whose time cannot be read contributes 0.
            string key = string.Join("|", files.Select(d => d + ":" + SafeTicks(d)));
            lock (RefCache)
            {
                if (RefCache.TryGetValue(key, out var cached)) return cached;
            }
            // Several plugins may bundle copies of the same assembly; keep one
            // reference per assembly name to avoid duplicate type errors.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<MetadataReference>();
            // The first file with a given assembly name wins, so the game's Managed copy takes
            // precedence over copies bundled by plugins. Files with no readable name, or which
            // fail to load as a reference, are skipped.
            foreach (var f in files)
            {
                string? asmName = Catalog.AssemblyName(f);
                if (asmName == null || !seen.Add(asmName)) continue;
                try { list.Add(MetadataReference.CreateFromFile(f)); } catch { }
            }
            // The cache is cleared before the store, so it keeps only the latest key and does not
            // grow when files change.
            lock (RefCache) { RefCache.Clear(); RefCache[key] = list; }
            return list;
        }

        /// <summary>
        /// Last write time of a file for the cache key; 0 if it cannot be read.
        /// </summary>
        private static long SafeTicks(string f)
        {
            try
            {
                return File.GetLastWriteTimeUtc(f).Ticks;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>Non-empty ASCII identifier derived from the name; accents are dropped.</summary>
        public static string Identifier(string name)
        {
            // FormD splits accented letters into a base letter plus a combining mark, and the mark
            // fails the ASCII letter check. ß does not decompose, so it is mapped to "ss" by hand.
            // Space, hyphen, underscore and dot become '_', and every other character is dropped.
            // Example: "3D Menü!" becomes "3D_Menu", then "M3D_Menu".
            var sb = new StringBuilder();
            foreach (char ch in (name ?? "").Normalize(NormalizationForm.FormD))
            {
                if (ch == 'ß')
                {
                    sb.Append("ss");
                }
                else if (char.IsLetterOrDigit(ch) && ch < 128)
                {
                    sb.Append(ch);
                }
                else if (ch == ' ' || ch == '-' || ch == '_' || ch == '.')
                {
                    sb.Append('_');
                }
            }
            // Runs of '_' collapse and are trimmed; an empty result falls back to "ModMenu", and a
            // leading digit gets "M" so the result can start a C# identifier.
            var s = Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
            if (s.Length == 0) s = "ModMenu";
            if (char.IsDigit(s[0])) s = "M" + s;
            return s;
        }

        private static string Escape(string s)
        {
            // Escapes for a regular C# string literal, with backslashes first so the backslashes
            // added for quotes are not doubled. For example a"b\c becomes a\"b\\c, and null
            // becomes "".
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
