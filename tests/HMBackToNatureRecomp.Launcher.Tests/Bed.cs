using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

// The tests swap the console, environment variables and the launcher's static launch seam.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HMBackToNatureRecomp.Launcher.Tests;

/// <summary>
/// One test's world: a fresh temp root (base dir Root/app/base, data dir Root/box/data, so the
/// isolation boundary is Root/box), captured console, a capturing launch seam, and the
/// environment the launcher reads. Everything is restored and deleted on Dispose.
/// </summary>
internal sealed class Bed : IDisposable
{
    public const string Engine04 = "\"engineVersion\":\"0.4.0\",\"compatibleEngineTrack\":\"0.4.x\"";
    private static readonly string[] Vars =
        ["APP_ISOLATED_TEST", "REENGINE_HOME", "FOUNDATION_SANDBOX_ROOT", "FOUNDATION_SUPPRESS_MODALS"];

    private readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly TextWriter _out = Console.Out, _err = Console.Error;
    private readonly Func<ProcessStartInfo, int>? _seam = LauncherLoggerAndRunner.LaunchSeamForTests;

    public readonly string Root, Base, Data;
    public readonly StringWriter Out = new(), Err = new();
    public ProcessStartInfo? Started;

    public Bed()
    {
        Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hm-lt-" + Guid.NewGuid().ToString("N"))).FullName;
        Base = Directory.CreateDirectory(P("app/base")).FullName;
        Data = P("box/data");
        Env("APP_ISOLATED_TEST", null);
        Env("REENGINE_HOME", null);
        // An active sandbox maps the per-user suite and legacy folders into Root, so installs on
        // this machine never reach a test.
        Env("FOUNDATION_SANDBOX_ROOT", Root);
        Env("FOUNDATION_SUPPRESS_MODALS", "1");
        Console.SetOut(Out);
        Console.SetError(Err);
        LauncherLoggerAndRunner.LaunchSeamForTests = psi => { Started = psi; return 0; };
    }

    public static void Env(string name, string? value) => Environment.SetEnvironmentVariable(name, value);

    public static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    /// <summary>A JSON text written with single quotes, and "{root}" for the temp root.</summary>
    public string Q(string text) => text.Replace('\'', '"').Replace("{root}", JsonEncodedText.Encode(Root).ToString());

    public string P(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

    public string Write(string rel, string text = "x")
    {
        var path = P(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public int Run(params string[] args) => Program.Run(args, Base);

    public string[] Args(string package, params string[] more) => ["--module", package, "--data-dir", Data, .. more];

    public string[] Forwarded => Started!.ArgumentList.ToArray();

    /// <summary>
    /// A module package: a folder with module.recomp.json (rel ends so), or a .recomp zip, holding
    /// the manifest, aot-recipe.json unless left out, and the extra files named.
    /// </summary>
    public string Package(string rel = "pkg/module.recomp.json", string engine = Engine04, bool recipe = true, params string[] extra)
    {
        var files = new Dictionary<string, string>
        {
            ["module.recomp.json"] = $"{{\"moduleId\":\"test-module\",\"version\":\"0.5.0\",\"engineId\":\"reSlate\",{engine}}}",
        };
        if (recipe) files["aot-recipe.json"] = "{}";
        foreach (var name in extra) files[name] = "x";

        var path = P(rel);
        if (!rel.EndsWith(".recomp", StringComparison.Ordinal))
        {
            foreach (var (name, text) in files) Write(Path.Combine(Path.GetDirectoryName(rel)!, name), text);
            return path;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in files)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
        return path;
    }

    /// <summary>An engine leaf &lt;root&gt;/reSlate/&lt;ver&gt;/reSlate.Player.exe, with .ready when asked.</summary>
    public string Engine(string rootRel, string version, bool ready = true, string exeText = "")
    {
        var exe = Write($"{rootRel}/reSlate/{version}/reSlate.Player.exe", exeText);
        if (ready) Write($"{rootRel}/reSlate/{version}/.ready", "");
        return exe;
    }

    public void Dispose()
    {
        LauncherLoggerAndRunner.LaunchSeamForTests = _seam;
        Console.SetOut(_out);
        Console.SetError(_err);
        foreach (var (name, value) in _saved) Env(name, value);
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
