/*
 * Runs the Mustang command-line jar under a located Java runtime, either to merge a CII XML
 * invoice into a PDF/A-1b file and produce a PDF/A-3 file, or to validate a PDF or XML file. Both
 * actions go through RunProcess, which captures stdout and stderr asynchronously, enforces a
 * timeout and honours cancellation. Runtime discovery gathers candidate java.exe paths in priority
 * order, probes each with `java -version`, and picks the first one at major version 17 or higher.
 * The outcome is cached for the whole process behind a lock, and per-path versions are cached in a
 * concurrent dictionary, until ResetDetectionCache clears both. ParseValidationReport turns the
 * `<validation>` block in validation stdout into a structured report.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace tab2bill.Services;

public static class MustangInvoker
{
    /// <summary>
    /// Ok is true only for exit code 0, and Combine may still turn it false afterwards. Results
    /// built by Fail carry empty output and ExitCode -1, the same code a timeout reports.
    /// </summary>
    public sealed record Result(
        bool    Ok,
        string  Stdout,
        string  Stderr,
        int     ExitCode,
        string? ErrorMessage = null);

    /// <summary>
    /// Milliseconds: 120_000 is 120 s, and the timeout message divides by 1000 to show "120s".
    /// </summary>
    private const int CombineTimeoutMs    = 120_000;
    private const int ValidateTimeoutMs   = 120_000;
    /// <summary>
    /// SelectBestJre rejects anything lower: "1.8.0_362" parses to 8 and is skipped, while "17.0.5"
    /// parses to 17 and is accepted.
    /// </summary>
    private const int MinJavaMajor        = 17; // Mustang soll ab Version 17 (LTS-JVM) nutzbar sein

    /// <summary>
    /// FindJre is served from the diagnostics cache after its first call, but FindMustangJar
    /// searches the disk again on every call.
    /// </summary>
    public static bool IsRuntimeReady() =>
        FindJre() is not null && FindMustangJar() is not null;

    /// <summary>
    /// Inputs, runtime and jar are all checked before any process starts, so each missing
    /// precondition returns a Fail result with no output.
    /// </summary>
    public static Result Combine(string pdfA1bPath, string ciiXmlPath, string outputPdfA3Path)
    {
        if (string.IsNullOrWhiteSpace(pdfA1bPath) || !File.Exists(pdfA1bPath))
            return Fail($"Quell-PDF/A-1b nicht gefunden: {pdfA1bPath}");
        if (string.IsNullOrWhiteSpace(ciiXmlPath) || !File.Exists(ciiXmlPath))
            return Fail($"CII-XML nicht gefunden: {ciiXmlPath}");
        if (string.IsNullOrWhiteSpace(outputPdfA3Path))
            return Fail("Zielpfad für PDF/A-3 fehlt.");

        var java = FindJre();
        if (java is null) return Fail("Java-Laufzeitumgebung (JRE) nicht gefunden. " +
                                      "Mustang benötigt Java zum Erzeugen der ZUGFeRD-PDF.");
        var mustang = FindMustangJar();
        if (mustang is null) return Fail("Mustang-CLI (Mustang-CLI-*.jar) nicht gefunden.");

        // A bare file name has no directory part, so nothing is created and the path is passed on
        // unchanged.
        var targetDir = Path.GetDirectoryName(outputPdfA3Path);
        if (!string.IsNullOrWhiteSpace(targetDir) && !Directory.Exists(targetDir))
            Directory.CreateDirectory(targetDir);

        // Mustang-CLI 2.x Syntax:
        //   java -jar Mustang-CLI-xxx.jar --action combine \
        //        --source <PDF/A-1b> --source-xml <CII.xml> \
        //        --out <out.pdf> --format zf --version 2 --profile X --attachments ""
        var args = $"-jar \"{mustang}\" --action combine " +
                   $"--source \"{pdfA1bPath}\" " +
                   $"--source-xml \"{ciiXmlPath}\" " +
                   $"--out \"{outputPdfA3Path}\" " +
                   $"--format zf --version 2 --profile X " +
                   $"--attachments \"\"";

        // RunProcess returns early on a non-zero exit, timeout or start failure, and its own
        // ErrorMessage is kept.
        var result = RunProcess(java, args, CombineTimeoutMs);
        if (!result.Ok) return result;

        // Exit code 0 is not enough: if the output file is missing, the result becomes a failure
        // but keeps the captured output for diagnosis.
        if (!File.Exists(outputPdfA3Path))
            return result with { Ok = false, ErrorMessage = "Mustang lieferte ExitCode 0, aber die Ziel-PDF wurde nicht angelegt." };

        // The search is ordinal and case-sensitive, so "error" in lower case does not match. Any
        // occurrence of "ERROR" or "Exception" anywhere in stdout marks the run failed, even with
        // exit code 0 and an existing file.
        if (result.Stdout.Contains("ERROR", StringComparison.Ordinal) ||
            result.Stdout.Contains("Exception", StringComparison.Ordinal))
        {
            return result with { Ok = false, ErrorMessage = "Mustang meldet einen Fehler. Details siehe Stdout/Stderr." };
        }

        return result;
    }

    /// <summary>
    /// The RunProcess result is returned as is, so a validation that lists problems but exits with
    /// 0 still has Ok true. Callers read Stdout or use ValidateStructured for the details.
    /// </summary>
    public static Result Validate(string pdfOrXmlPath, System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pdfOrXmlPath) || !File.Exists(pdfOrXmlPath))
            return Fail($"Datei nicht gefunden: {pdfOrXmlPath}");

        var java = FindJre();
        if (java is null) return Fail("Java-Laufzeitumgebung (JRE) nicht gefunden.");
        var mustang = FindMustangJar();
        if (mustang is null) return Fail("Mustang-CLI nicht gefunden.");

        // Mustang-CLI: `--action validate --source <file>`.
        // Mit `--no-notices` werden unkritische Hinweise unterdrückt.
        var args = $"-jar \"{mustang}\" --action validate --source \"{pdfOrXmlPath}\" --no-notices";
        // The token reaches RunProcess, which kills the process tree when cancellation is
        // requested.
        return RunProcess(java, args, ValidateTimeoutMs, cancellationToken);
    }

    /// <summary>
    /// Strukturierte Auswertung des Mustang-Validierungsergebnisses. Der
    /// `&lt;validation&gt;`-Block aus dem Stdout wird mit `System.Xml.Linq` geparst
    /// und in einen <see cref="MustangValidationReport"/> übersetzt.
    /// </summary>
    public static MustangValidationReport? ValidateStructured(
        string pdfOrXmlPath,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var result = Validate(pdfOrXmlPath, cancellationToken);

        // Wenn weder stdout noch Exit-Code ein verwertbares Ergebnis liefern,
        // keine Berichte erfinden → null zurück.
        if (string.IsNullOrEmpty(result.Stdout) && !result.Ok)
            return null;

        return ParseValidationReport(result.Stdout);
    }

    /// <summary>
    /// Parst den &lt;validation&gt;-Block aus Mustang-Validierungsstdout.
    /// Akzeptiert beides: den kompletten Block `&lt;validation …&gt;…&lt;/validation&gt;` wie auch reine
    /// Text-Reports, in denen der Block eingebettet ist. Wenn der Block
    /// nicht gefunden wird, kommt `null` zurück.
    /// </summary>
    public static MustangValidationReport? ParseValidationReport(string stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout)) return null;

        // Vom ersten <validation bis zum letzten </validation> ausschneiden.
        int start = stdout.IndexOf("<validation", StringComparison.Ordinal);
        // The cut runs from the first opening tag to the last closing tag, so text between two
        // blocks is included. If the closing tag only appears before the opening one, the result
        // is null.
        int end   = stdout.LastIndexOf("</validation>", StringComparison.Ordinal);
        if (start < 0 || end < 0 || end <= start) return null;

        // Example: start 10 and end 50 give a length of 40 + 13 = 53, which ends exactly at the
        // closing tag's '>'.
        var blockText = stdout.Substring(start, end - start + "</validation>".Length);
        XDocument doc;
        // Malformed XML, such as two sibling root blocks, yields null instead of an exception.
        try { doc = XDocument.Parse(blockText, LoadOptions.PreserveWhitespace); }
        catch { return null; }

        var root = doc.Root;
        if (root is null) return null;

        // The xmlversion attribute is preferred and version is used only when it is absent. A
        // missing attribute leaves null.
        var report = new MustangValidationReport
        {
            Profile = root.Attribute("profile")?.Value,
            Version = root.Attribute("xmlversion")?.Value ?? root.Attribute("version")?.Value
        };

        var pdfElem = root.Element("pdf");
        if (pdfElem is not null)
        {
            // A missing summary element or status attribute gives null, which compares unequal to
            // "valid", so PdfValid becomes false.
            var pdfStatus = pdfElem.Element("summary")?.Attribute("status")?.Value;
            report.PdfValid = string.Equals(pdfStatus, "valid", StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // Without a pdf element, the PDF part counts as valid, so a plain XML validation is
            // not failed for lacking it.
            report.PdfValid = true; // reines XML ohne PDF-Anteil
        }

        var xmlElem = root.Element("xml");
        if (xmlElem is not null)
        {
            var xmlStatus = xmlElem.Element("summary")?.Attribute("status")?.Value;
            // Same rule as for PDF: only a status of "valid", in any letter case, counts.
            report.XmlValid = string.Equals(xmlStatus, "valid", StringComparison.OrdinalIgnoreCase);

            // <error>/<warning>/<notice> sind Kind-Elemente von <messages>.
            var messages = xmlElem.Element("messages");
            if (messages is not null)
            {
                // Only direct children of messages are read, in document order. Nested elements
                // are reached only through child.Value.
                foreach (var child in messages.Elements())
                {
                    // Tags are matched by local name in lower case, so namespace prefixes and
                    // letter case do not matter.
                    if (child.Name.LocalName.ToLowerInvariant() is not ("error" or "warning" or "notice"))
                        continue;
                    var sev = child.Name.LocalName.ToLowerInvariant() switch
                    {
                        "error"   => MustangSeverity.Error,
                        "warning" => MustangSeverity.Warning,
                        "notice"  => MustangSeverity.Notice,
                        _         => (MustangSeverity?)null
                    };
                    if (sev is null) continue;
                    // Value joins all descendant text, and trimming it here also feeds a clean
                    // string to ExtractRuleId.
                    var desc = (child.Value ?? string.Empty).Trim();
                    var loc  = child.Attribute("location")?.Value;

                    report.Findings.Add(new MustangFinding
                    {
                        Severity = sev.Value,
                        RuleId   = ExtractRuleId(desc),
                        Description = desc,
                        Location = loc
                    });
                }
            }
        }
        else { report.XmlValid = true; }

        // Only Error findings count. Warnings and notices stay in Findings but never affect
        // OverallValid.
        report.RulesFailed = report.Findings.Count(f => f.Severity == MustangSeverity.Error);
        // Example: pdf valid, xml valid and one error finding give RulesFailed 1, so OverallValid
        // is false.
        report.OverallValid = report.PdfValid && report.XmlValid && report.RulesFailed == 0;
        return report;
    }

    /// <summary>
    /// Versucht, aus Mustang-Fehler-/Warnungs-Text eine Regel-ID zu extrahieren.
    /// Akzeptierte Form: "[BR-CO-14]" am Anfang.
    /// </summary>
    private static string? ExtractRuleId(string description)
    {
        if (string.IsNullOrEmpty(description)) return null;
        var trimmed = description.TrimStart();
        // The text must start with '[' after leading whitespace, otherwise no rule ID is taken.
        if (trimmed.Length == 0 || trimmed[0] != '[') return null;
        // Example: in "[BR-CO-14] text" the ']' is at index 9. A missing ']' gives -1, and "[]"
        // gives 1; both return null.
        int close = trimmed.IndexOf(']', 1);
        if (close <= 1) return null;
        // Example: index 9 gives Substring(1, 8) = "BR-CO-14". "[ ]" trims to empty and then
        // yields null.
        var id = trimmed.Substring(1, close - 1).Trim();
        // Regel-IDs sind kurz; längere Klammerinhalte gelten nicht als Regel-ID.
        return id.Length == 0 || id.Length > 30 ? null : id;
    }

    // Versionserkennung einmal pro Pfad und für den gesamten Lauf cachen.
    private static readonly ConcurrentDictionary<string, int?> VersionCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards creating and clearing _cachedDiagnostics. VersionCache is concurrent by itself, but
    /// its reset also happens under this lock.
    /// </summary>
    private static readonly object _diagnosticsLock = new();
    /// <summary>
    /// Null until the first GetJreDiagnostics call, and again after ResetDetectionCache.
    /// </summary>
    private static JreDiagnostics? _cachedDiagnostics;

    /// <summary>
    /// Wählt die geeignete JRE für Mustang. Sucht zuerst im eigenen Ausgabeverzeichnis
    /// (`&lt;ausgabeverzeichnis&gt;/jre`), fällt dann auf System-JRE-Installationen zurück und
    /// prüft bei jedem Treffer per `java -version`, ob die Mindestanforderung
    /// (Java 17+) erfüllt ist.
    /// </summary>
    public static string? FindJre()
        => GetJreDiagnostics().SelectedJavaPath;

    /// <summary>
    /// Strukturierte Auflistung der gefundenen Java-Kandidaten und der aktuell gewählten.
    /// Cached ein einzelnes Mal pro Prozess, damit "java -version" nicht für jeden
    /// Mustang-Aufruf erneut aufgerufen wird.
    /// </summary>
    public static JreDiagnostics GetJreDiagnostics()
    {
        // The lock-free fast path serves repeat calls. The second check inside the lock makes sure
        // concurrent first callers probe the candidates only once.
        if (_cachedDiagnostics is not null) return _cachedDiagnostics;
        lock (_diagnosticsLock)
        {
            if (_cachedDiagnostics is not null) return _cachedDiagnostics;

            var candidates = CollectCandidates();
            // Every candidate is probed for the diagnostics list. SelectBestJre then calls
            // GetJavaMajorVersion again, but those calls hit VersionCache, so no java process is
            // launched twice for a path.
            var probed     = candidates.Select(p => new JreCandidate(p, GetJavaMajorVersion(p))).ToList();
            var selected   = SelectBestJre(candidates, GetJavaMajorVersion);
            // The comparison ignores case, matching the de-duplication rule in CollectCandidates.
            var selectedCandidate = probed.FirstOrDefault(c =>
                string.Equals(c.Path, selected, StringComparison.OrdinalIgnoreCase));

            _cachedDiagnostics = new JreDiagnostics(
                selected,
                selectedCandidate?.MajorVersion,
                probed);
            return _cachedDiagnostics;
        }
    }

    /// <summary>Setzt den Cache zurück (z. B. wenn die JRE nachinstalliert wird).</summary>
    internal static void ResetDetectionCache()
    {
        // Both caches are cleared together, so the next lookup collects the candidates again and
        // re-runs `java -version` on each.
        lock (_diagnosticsLock)
        {
            _cachedDiagnostics = null;
            VersionCache.Clear();
        }
    }

    /// <summary>Sammelt alle Kandidaten-Pfade in Reihenfolge der Priorität.</summary>
    internal static List<string> CollectCandidates()
    {
        var result = new List<string>();
        var seen   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? path)
        {
            // File.Exists is false for null, so null paths drop out. Because seen ignores case,
            // the first spelling of a path wins, and the order of the Add calls below defines the
            // priority.
            if (File.Exists(path) && seen.Add(path!)) result.Add(path!);
        }

        // 1. Eigene Ausgabestruktur (`<bin>/jre/bin/java.exe`)
        Add(Path.Combine(AppContext.BaseDirectory, "jre", "bin", "java.exe"));

        // 2. Benutzerbezogener Installationspfad unter LocalApplicationData
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(localAppData))
            Add(Path.Combine(localAppData, "tab2bill", "runtime", "jre", "bin", "java.exe"));

        // 3. System `java` (PATH)
        foreach (var p in EnumerateWhereResults("java.exe"))
            Add(p);

        // 4. JAVA_HOME
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(javaHome))
            Add(Path.Combine(javaHome, "bin", "java.exe"));

        // 5. Standard-Installationsverzeichnisse gängiger Java-Distributionen
        //    (Adoptium / Microsoft / BellSoft / Oracle / Zulu)
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TAB2BILL_DISABLE_SYSTEM_JRE")))
        {
            // Any non-empty value of the variable skips only this step. Hits from PATH and
            // JAVA_HOME are still collected.
            foreach (var path in EnumerateStandardInstallPaths())
                Add(path);
        }

        return result;
    }

    /// <summary>
    /// Wählt aus einer (bereits priorisierten) Kandidatenliste den ersten Pfad,
    /// dessen Java-Hauptversion Mustang akzeptiert. Der Probe-Parameter ist
    /// offenliegend testbar. Antwortet null, wenn kein Kandidat die Mindestversion
    /// erfüllt oder die Version gar nicht ermittelbar war.
    /// </summary>
    public static string? SelectBestJre(
        IEnumerable<string> candidatePaths,
        Func<string, int?> versionProbe)
    {
        // The first acceptable candidate wins, even if a later one is newer. Example: versions
        // [11, 21, 22] select the second path.
        foreach (var path in candidatePaths)
        {
            var version = versionProbe(path);
            // A null version, from an unstartable path or unreadable output, is skipped like a
            // version below the minimum.
            if (version is int v && v >= MinJavaMajor)
                return path;
        }
        return null;
    }

    /// <summary>
    /// Liest die Java-Hauptversion über `java -version`. Die Ausgabe landet je nach
    /// Distribution auf stderr oder stdout, deshalb werden beide gelesen.
    /// </summary>
    private static int? GetJavaMajorVersion(string javaExePath)
    {
        // Null results are cached too, so a failing candidate is not started again.
        if (VersionCache.TryGetValue(javaExePath, out var cached)) return cached;

        int? result = null;
        try
        {
            using var probe = Process.Start(new ProcessStartInfo
            {
                FileName               = javaExePath,
                Arguments              = "-version",
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            });
            if (probe is not null)
            {
                // Both streams are read to their end before the wait. The wait of up to 5 s then
                // only covers the final process exit.
                var stdoutText = probe.StandardOutput.ReadToEnd();
                var stderrText = probe.StandardError.ReadToEnd();
                probe.WaitForExit(5000);
                // stderr is tried first, and stdout is used only when stderr yields no version.
                result = ParseJavaMajorVersion(stderrText) ?? ParseJavaMajorVersion(stdoutText);
            }
        }
        catch
        {
            // Ein nicht startbarer Kandidat darf die übrigen Kandidaten nicht blockieren.
            result = null;
        }

        // The value is stored even when it is null, including after an exception.
        VersionCache[javaExePath] = result;
        return result;
    }

    /// <summary>
    /// Extrahiert die Java-Hauptversion aus `java -version`-Stdout/-Stderr.
    /// `17.0.5` → `17`. `1.8.0_362` → `8`. Wenn nichts erkennbar ist: null.
    /// </summary>
    public static int? ParseJavaMajorVersion(string? javaVersionOutput)
    {
        // Whitespace or null input has no version.
        if (string.IsNullOrWhiteSpace(javaVersionOutput)) return null;

        // Modern: version "17.0.5" …
        // Legacy: version "1.8.0_362" …
        var match = Regex.Match(javaVersionOutput,
            @"version\s+""(\d+)(?:\.(\d+))?",
            RegexOptions.IgnoreCase);

        // The pattern needs the word version, whitespace and a quote before the digits. Example:
        // `version "21"` matches with no second group.
        if (!match.Success) return null;
        // A digit run too long for int fails TryParse, and the method returns null.
        if (!int.TryParse(match.Groups[1].Value, out var major)) return null;

        // Legacy 1.x → Hauptversion ist die zweite Stelle.
        if (major == 1)
            return match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out var legacy)
                ? legacy
                : null;

        return major;
    }

    /// <summary>
    /// Runs the Windows `where` command, which prints one match per line.
    /// </summary>
    private static List<string> EnumerateWhereResults(string exeName)
    {
        var result = new List<string>();
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName               = "where",
                Arguments              = exeName,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            });
            if (p is null) return result;
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // If the process has not exited after 5 s, reading ExitCode throws, and the catch
            // returns an empty list. A non-zero exit, such as no match, also gives no entries.
            if (p.ExitCode != 0) return result;

            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting on '\n' leaves a trailing '\r' on each line, which Trim removes.
                var path = line.Trim();
                if (path.Length > 0) result.Add(path);
            }
        }
        catch { /* Fehler beim Aufruf von `where` → keine Treffer aus PATH. */ }
        return result;
    }

    private static List<string> EnumerateStandardInstallPaths()
    {
        // Fixed root folders, each scanned one level deep.
        var roots = new[]
        {
            @"C:\Program Files\Eclipse Adoptium",     // Eclipse Adoptium OpenJDK
            @"C:\Program Files\Microsoft",            // Microsoft Build of OpenJDK
            @"C:\Program Files\BellSoft",             // BellSoft Liberica
            @"C:\Program Files\Java",                 // Oracle-Distributionen
            @"C:\Program Files\Zulu",                 // Azul Zulu
        };

        var paths = new List<string>();
        foreach (var root in roots)
        {
            try
            {
                // Each root is handled in its own try block, so a failure in one root does not
                // stop the others.
                if (!Directory.Exists(root)) continue;
                foreach (var subdir in Directory.GetDirectories(root))
                {
                    var name = Path.GetFileName(subdir);
                    // Nur JDK-/JRE-Verzeichnisse berücksichtigen.
                    if (!(name.StartsWith("jdk", StringComparison.OrdinalIgnoreCase) ||
                          name.StartsWith("jre", StringComparison.OrdinalIgnoreCase) ||
                          name.StartsWith("zulu", StringComparison.OrdinalIgnoreCase) ||
                          name.StartsWith("LibericaJDK", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // Existence is not checked here. CollectCandidates' Add drops paths whose
                    // java.exe is missing. The order follows Directory.GetDirectories.
                    paths.Add(Path.Combine(subdir, "bin", "java.exe"));
                }
            }
            catch { /* Ignoriere Berechtigungs-/Pfadfehler – die übrigen Roots werden dennoch geprüft. */ }
        }
        return paths;
    }

    public static string? FindMustangJar()
    {
        try
        {
            // Ausgabeverzeichnis: {bin}\tools\Mustang-CLI-*.jar
            var tools = Path.Combine(AppContext.BaseDirectory, "tools");
            if (Directory.Exists(tools))
            {
                // If several jars match, the first one returned by GetFiles is taken. That order
                // is not defined.
                var jar = Directory.GetFiles(tools, "Mustang-CLI-*.jar").FirstOrDefault();
                if (jar is not null) return jar;
            }
        }
        catch { /* Zugriffsfehler → mit der Suche in übergeordneten Verzeichnissen fortfahren. */ }

        string? cur = AppContext.BaseDirectory;
        // Starts at the base directory and moves to the parent on each round, for at most 8
        // rounds. It stops early once GetDirectoryName returns null at the root.
        for (int i = 0; i < 8 && cur is not null; cur = Path.GetDirectoryName(cur), i++)
        {
            var candidate = Path.Combine(cur, "tools");
            if (Directory.Exists(candidate))
            {
                var jar = Directory.GetFiles(candidate, "Mustang-CLI-*.jar").FirstOrDefault();
                if (jar is not null) return jar;
            }

            // Fallback im Repo-Layout: <Repo>/Spike/PdfA3PoC/tools
            var spike = Path.Combine(cur, "Spike", "PdfA3PoC", "tools");
            // At each level, this layout is checked only after a plain tools folder that holds no
            // matching jar.
            if (Directory.Exists(spike))
            {
                var jar = Directory.GetFiles(spike, "Mustang-CLI-*.jar").FirstOrDefault();
                if (jar is not null) return jar;
            }
        }
        return null;
    }

    private static Result RunProcess(string fileName, string arguments, int timeoutMs, System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName               = fileName,
                Arguments              = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            };
            using var proc = new Process { StartInfo = psi };

            var stdoutBuilder = new StringBuilder();
            var stderrBuilder = new StringBuilder();
            // Null Data marks the end of the stream and is skipped. AppendLine ends each line with
            // Environment.NewLine.
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) stdoutBuilder.AppendLine(e.Data); };
            proc.ErrorDataReceived  += (_, e) => { if (e.Data != null) stderrBuilder.AppendLine(e.Data); };

            // If Start returns false, no process runs, and Fail returns ExitCode -1.
            if (!proc.Start()) return Fail($"Prozess konnte nicht gestartet werden: {fileName}");
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // The registration is disposed when the method returns. A token that is already
            // cancelled runs the callback at once, right after start. Exceptions are swallowed
            // because the process can exit between the HasExited check and Kill.
            using var _ = cancellationToken.Register(() =>
            {
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
                catch { }
            });

            // On timeout the process tree is killed and given up to 2 s to end. The message then
            // tells a cancellation apart from a plain timeout, and ExitCode is -1.
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                try { proc.WaitForExit(2000); } catch { }
                return new Result(false, stdoutBuilder.ToString(), stderrBuilder.ToString(), -1,
                    cancellationToken.IsCancellationRequested
                        ? "Schematron-Prüfung wurde abgebrochen."
                        : $"Prozess hat das Zeitlimit von {timeoutMs/1000}s überschritten.");
            }
            // After a timed wait succeeds, the parameterless wait makes sure the asynchronous
            // output handlers have drained before the builders are read.
            try { proc.WaitForExit(); } catch { }

            // Cancellation takes precedence over the exit code, so a run cancelled after it ended
            // normally still reports failure.
            if (cancellationToken.IsCancellationRequested)
            {
                return new Result(false, stdoutBuilder.ToString(), stderrBuilder.ToString(), proc.ExitCode,
                    "Schematron-Prüfung wurde abgebrochen.");
            }

            var ok = proc.ExitCode == 0;
            return new Result(ok, stdoutBuilder.ToString(), stderrBuilder.ToString(), proc.ExitCode,
                ok ? null : $"Prozess endete mit Exit-Code {proc.ExitCode}.");
        }
        catch (Exception ex)
        {
            // Covers launch errors, such as an executable that cannot be started, as a Fail result
            // instead of an exception.
            return Fail($"Unerwarteter Fehler beim Prozess-Aufruf: {ex.Message}");
        }
    }

    /// <summary>
    /// ExitCode -1 with empty output marks results where no usable process output exists.
    /// </summary>
    private static Result Fail(string message) => new(false, string.Empty, string.Empty, -1, message);

    /// <summary>
    /// MajorVersion is null when the probe could not start the path or could not read a version.
    /// </summary>
    public sealed record JreCandidate(string Path, int? MajorVersion);

    /// <summary>
    /// SelectedJavaPath and SelectedMajorVersion are null when no candidate reaches the minimum.
    /// AllCandidates keeps every probed path in priority order.
    /// </summary>
    public sealed record JreDiagnostics(
        string? SelectedJavaPath,
        int?                                  SelectedMajorVersion,
        IReadOnlyList<JreCandidate>           AllCandidates);
}
