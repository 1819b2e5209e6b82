/*
 * Turns one command line into a PDF operation: the first argument picks a handler, and the rest
 * are parsed on demand through Opts. Most single-file edits go through Single, which reads the
 * input, runs a delegate calling PdfEngine and writes the result through WriteOutput. Single also
 * expands wildcard inputs into batches. Merge, split, info, fill, images and license have their
 * own handlers. A per-run Ctx holds the two writers and the edition, which is looked up lazily and
 * at most once. Known exception types end as exit code 2, and argument errors also reprint the
 * usage text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PageBench.Core.Licensing;
using PageBench.Core.Pdf;

namespace PageBench.Cli;

public static class CliApp
{
    /// <summary>
    /// Raw string literal: C# strips the indentation of the closing quotes from every line. The
    /// text is printed for help, for an empty command line and after every argument error through
    /// Fail.
    /// </summary>
    public const string Usage = """
        PageBench command line (every command works on files on this PC; nothing is uploaded)

          pagebench-cli info <file.pdf>
          pagebench-cli merge <a.pdf[@1-3]> <b.pdf> ... --out <file.pdf>          @ picks pages of that file
          pagebench-cli split <file.pdf> (--ranges "1-3;4-9" | --every N | --each) --out-dir <folder>
          pagebench-cli rotate <file.pdf> --degrees 90|180|270|-90 [--pages 1-3] --out <file.pdf>
          pagebench-cli extract <file.pdf> --pages 1-3,7 --out <file.pdf>
          pagebench-cli delete <file.pdf> --pages 2,4-6 --out <file.pdf>
          pagebench-cli reorder <file.pdf> --order 3,1,2,4-end|reverse --out <file.pdf>
          pagebench-cli compress <file.pdf> --out <file.pdf> [--dpi 150] [--quality 72] [--no-images]     (license or trial)
          pagebench-cli watermark <file.pdf> --text "DRAFT" --out <file.pdf> [--pages ..] [--opacity 0.25] [--angle 45] [--size 0] [--color 808080] [--behind]
          pagebench-cli number <file.pdf> --out <file.pdf> [--pages ..] [--position bottom-center] [--format "Page {n} of {total}"] [--start 1] [--size 10]
          pagebench-cli fill <file.pdf> (--list | --values values.json --out <file.pdf>)
          pagebench-cli flatten <file.pdf> --out <file.pdf>
          pagebench-cli sign-image <file.pdf> --image sig.png --out <file.pdf> [--pages last] [--anchor bottom-right] [--x pt --y pt] [--width 140]
          pagebench-cli annotate <file.pdf> --out <file.pdf> (--note "text" --page 1 --x 100 --y 100 | --highlight --page 1 --x 100 --y 100 --width 200 --height 14)
          pagebench-cli protect <file.pdf> --user-password <pw|@file> --out <file.pdf> [--owner-password <pw|@file>] [--no-print] [--no-copy] [--no-modify] [--no-annotate] [--no-forms]
          pagebench-cli unprotect <file.pdf> --password <pw|@file> --out <file.pdf>
          pagebench-cli images <file.pdf> --out-dir <folder> [--pages ..] [--dpi 150]                      (license or trial)
          pagebench-cli license status
          pagebench-cli license trial <email>
          pagebench-cli license activate <key> <email>

        Pages: 1-3,5,8-end, odd, even, last. Positions: bottom-center, bottom-left, bottom-right, top-center, top-left, top-right.
        Open a protected file with --password <pw|@file> (or the PAGEBENCH_PASSWORD environment variable).
        Batch (license or trial): give a pattern such as "C:\scans\*.pdf" as the file and --out-dir <folder> instead of --out; each file keeps its name in that folder.
        An existing output file is not replaced unless you add --force; the input file is never replaced.
        Free edition: info, merge, split, rotate, extract, delete, reorder. The rest needs a license or the free 7-day trial.
        """;

    /// <summary>
    /// Convenience overload that passes no edition callback, so Ctx falls back to reading the
    /// license.
    /// </summary>
    public static Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct = default)
        => RunAsync(args, output, error, ct, null);

    /// <summary>Runs one command. <paramref name="isPaid" />, when given, answers whether the paid edition is on;
    /// without it the license is read once for the run.</summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct, Func<bool>? isPaid)
    {
        // Only these exact lower-case spellings count as help; "HELP" reaches the default branch
        // as an unknown command. No arguments exits 2, while an explicit help request exits 0.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            output.WriteLine(Usage);
            return args.Length == 0 ? 2 : 0;
        }
        // Ctx is created before dispatch so every handler shares the same writers and one cached
        // edition answer.
        var c = new Ctx(output, error, isPaid);
        // ArgumentException goes through Fail, so usage is appended. Engine and file-system
        // exceptions go through Refuse, which prints the message only. Both return 2. The
        // FileNotFound and DirectoryNotFound handlers must sit before the IOException handler
        // because they derive from it. Any other exception type reaches the caller.
        try
        {
            // The range copies everything after the command name; a lone command gives an empty
            // array, so the handler reports its own missing input.
            var rest = args[1..];
            // Command names match case-insensitively, so "Merge" and "merge" behave the same.
            switch (args[0].ToLowerInvariant())
            {
                case "info": return Info(rest, c);
                case "merge": return Merge(rest, c);
                case "split": return Split(rest, c);
                // Each Single delegate gets the input bytes, the resolved password and the parsed
                // options, and returns the new PDF bytes. Here --pages is optional and --degrees
                // must be a whole number.
                case "rotate": return Single(rest, c, Feature.Rotate,
                    (d, pw, o) => PdfEngine.Rotate(d, o.Option("--pages"), o.Int("--degrees", required: true), pw));
                case "extract": return Single(rest, c, Feature.Extract,
                    (d, pw, o) => PdfEngine.Extract(d, o.Required("--pages"), pw));
                case "delete": return Single(rest, c, Feature.Delete,
                    (d, pw, o) => PdfEngine.Delete(d, o.Required("--pages"), pw));
                case "reorder": return Single(rest, c, Feature.Reorder,
                    (d, pw, o) => PdfEngine.Reorder(d, o.Required("--order"), pw));
                case "compress": return Single(rest, c, Feature.Compress, (d, pw, o) => Compress(d, pw, o, c));
                // Omitted options fall back to opacity 0.25, angle 45, size 0 and colour 808080;
                // --behind is a stand-alone flag.
                case "watermark": return Single(rest, c, Feature.Watermark,
                    (d, pw, o) => PdfEngine.Watermark(d, new WatermarkOptions(
                        o.Required("--text"), o.Option("--pages"), o.Double("--opacity", 0.25), o.Double("--angle", 45),
                        o.Double("--size", 0), o.Option("--color") ?? "808080", o.Flag("--behind")), pw));
                // --position defaults to bottom-center and --format to "Page {n} of {total}";
                // numbering starts at 1 with size 10 unless given.
                case "number": return Single(rest, c, Feature.PageNumbers,
                    (d, pw, o) => PdfEngine.AddPageNumbers(d, new PageNumberOptions(
                        o.Option("--pages"), ParseCorner(o.Option("--position") ?? "bottom-center"),
                        o.Option("--format") ?? "Page {n} of {total}", o.Int("--start", 1),
                        o.Double("--size", 10), 24), pw));
                case "flatten": return Single(rest, c, Feature.Flatten, (d, pw, _) => PdfEngine.Flatten(d, pw));
                case "sign-image": return Single(rest, c, Feature.SignatureImage, SignImage);
                case "annotate": return Single(rest, c, Feature.Annotate, Annotate);
                // Both passwords go through Secret, so "@file" reads them from a file. Each --no-*
                // flag clears its Allow setting, and --no-assemble and --aes128 are recognised
                // flags too.
                case "protect": return Single(rest, c, Feature.Protect,
                    (d, pw, o) => PdfEngine.Protect(d, new ProtectOptions(
                        o.Secret("--user-password") ?? throw new ArgumentException("--user-password is needed."),
                        o.Secret("--owner-password"),
                        AllowPrint: !o.Flag("--no-print"), AllowCopy: !o.Flag("--no-copy"), AllowModify: !o.Flag("--no-modify"),
                        AllowAnnotate: !o.Flag("--no-annotate"), AllowFillForms: !o.Flag("--no-forms"),
                        AllowAssemble: !o.Flag("--no-assemble"), Aes128: o.Flag("--aes128")), pw));
                // The password comes from --password or PAGEBENCH_PASSWORD; when both are absent
                // the thrown ArgumentException reaches Fail with the usage text.
                case "unprotect": return Single(rest, c, Feature.Unprotect,
                    (d, pw, _) => PdfEngine.Unprotect(d, pw ?? throw new ArgumentException("--password is needed.")));
                case "fill": return Fill(rest, c);
                case "images": return Images(rest, c);
                // The only branch that awaits, because trial and activation are asynchronous.
                case "license": return await LicenseAsync(rest, c);
                default:
                    return Fail(error, $"Unknown command '{args[0]}'.");
            }
        }
        catch (ArgumentException e) { return Fail(error, e.Message); }
        catch (PdfEngineException e) { return Refuse(error, e.Message); }
        catch (FileNotFoundException e) { return Refuse(error, $"File not found: {e.FileName}"); }
        catch (DirectoryNotFoundException e) { return Refuse(error, e.Message); }
        catch (UnauthorizedAccessException e) { return Refuse(error, e.Message); }
        catch (IOException e) { return Refuse(error, e.Message); }
    }

    /// <summary>
    /// Used for mistakes in how the command was called: message, a blank line, then the whole usage
    /// text, and exit code 2.
    /// </summary>
    private static int Fail(TextWriter error, string message)
    {
        error.WriteLine(message);
        error.WriteLine();
        error.WriteLine(Usage);
        return 2;
    }

    /// <summary>
    /// Used for failures with a well-formed command (missing file, engine refusal, I/O); prints
    /// only the message, also with exit code 2.
    /// </summary>
    private static int Refuse(TextWriter error, string message)
    {
        error.WriteLine(message);
        return 2;
    }

    /// <summary>
    /// Checking up front gives a FileNotFoundException whose FileName is the path as typed, which
    /// RunAsync prints as "File not found: path".
    /// </summary>
    private static string InputFile(string path)
        => File.Exists(path) ? path : throw new FileNotFoundException("File not found.", path);

    /// <summary>Writes a whole PDF or PNG: through a temp file and a rename, so a failure never leaves the
    /// part-written output where a script that processes a folder afterwards would pick it up as complete. An
    /// existing file is replaced only with --force, and the input is never replaced, "--out" can otherwise be
    /// spelled the same way and that would wipe the only copy of the document this command was reading.</summary>
    private static void WriteOutput(string path, byte[] data, string inputPath, bool force)
    {
        // Both sides are made absolute and compared ignoring case, so "out\A.pdf" and
        // ".\out\a.pdf" count as the same file.
        var full = Path.GetFullPath(path);
        if (string.Equals(full, Path.GetFullPath(inputPath), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The output file is the input file. Choose another name; PageBench never replaces the original.");
        if (File.Exists(full) && !force)
            throw new ArgumentException($"'{path}' already exists. Add --force to replace it.");
        // Creates the folder of --out or --out-dir on demand; a full path only lacks a directory
        // part at a root.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The temp file sits beside the target, so the Move below is a rename in the same folder;
        // a leftover .pbtmp from an earlier run is simply overwritten.
        var temp = full + ".pbtmp";
        File.WriteAllBytes(temp, data);
        // overwrite is true because the --force check above has already decided whether replacing
        // is allowed.
        File.Move(temp, full, overwrite: true);
    }

    /// <summary>
    /// Underscores become hyphens and case is ignored, so "Top_Right" parses as top-right. "centre"
    /// and the bare words "bottom" and "top" also pick the centre positions.
    /// </summary>
    private static Corner ParseCorner(string text) => text.ToLowerInvariant().Replace('_', '-') switch
    {
        "bottom-center" or "bottom-centre" or "bottom" => Corner.BottomCenter,
        "bottom-left" => Corner.BottomLeft,
        "bottom-right" => Corner.BottomRight,
        "top-center" or "top-centre" or "top" => Corner.TopCenter,
        "top-left" => Corner.TopLeft,
        "top-right" => Corner.TopRight,
        _ => throw new ArgumentException($"'{text}' is not a position. Use bottom-center, bottom-left, bottom-right, top-center, top-left or top-right."),
    };

    /// <summary>Runs one single-file editing command: reads the input, applies op and writes the result to --out.
    /// An input holding a * or ? is a batch, a paid feature of its own: every matching file goes through op into
    /// --out-dir, and a file that fails is reported with its reason while the rest still run.</summary>
    private static int Single(string[] args, Ctx c, Feature feature, Func<byte[], string?, Opts, byte[]> op)
    {
        // Positional excludes every option value, so a mistyped option such as "--page" swallows
        // the token after it and can leave no input file.
        var o = new Opts(args);
        if (o.Positional.Length != 1) throw new ArgumentException("Give exactly one input file.");
        // The command's own feature is checked first; a batch needs Batch as well, checked
        // below.
        if (!c.Allow(feature)) return 2;
        var input = o.Positional[0];
        // The password is resolved once and reused for every file of a batch.
        var pw = o.Password();
        var force = o.Flag("--force");
        // Batch detection relies only on wildcard characters in the input; the pattern applies to
        // the file-name part alone.
        if (input.Contains('*') || input.Contains('?'))
        {
            if (!c.Allow(Feature.Batch)) return 2;
            var outDir = o.Required("--out-dir");
            var dir = Path.GetDirectoryName(input);
            // A bare pattern such as "*.pdf" has no directory part, so the search runs in the
            // current directory.
            if (string.IsNullOrEmpty(dir)) dir = ".";
            // Sorting ignoring case makes the processing and report order stable whatever order
            // the file system returns.
            var files = Directory.GetFiles(dir, Path.GetFileName(input)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0) throw new ArgumentException($"No file matches '{input}'.");
            int done = 0, failed = 0;
            foreach (var one in files)
            {
                try
                {
                    // Engine, argument and I/O errors only mark that file as failed. Any other
                    // exception stops the whole batch and reaches RunAsync.
                    var result = op(File.ReadAllBytes(one), pw, o);
                    // Each output keeps its source name in --out-dir. If --out-dir is the source
                    // folder, every file fails as "the output file is the input file", even with
                    // --force.
                    WriteOutput(Path.Combine(outDir, Path.GetFileName(one)), result, one, force);
                    c.Out.WriteLine($"{Path.GetFileName(one)}: done");
                    done++;
                }
                catch (Exception e) when (e is PdfEngineException or ArgumentException or IOException)
                {
                    c.Err.WriteLine($"{Path.GetFileName(one)}: {e.Message}");
                    failed++;
                }
            }
            c.Out.WriteLine($"{done} done, {failed} failed.");
            // A partly failed batch exits 1, distinct from the 2 used for refusals and usage
            // errors.
            return failed == 0 ? 0 : 1;
        }
        // Single-file path: existence is checked so a missing input is reported by name rather
        // than as a raw read error.
        input = InputFile(input);
        var data = op(File.ReadAllBytes(input), pw, o);
        WriteOutput(o.Required("--out"), data, input, force);
        // Required returns the same first occurrence of --out that was used for the write.
        c.Out.WriteLine($"Saved {o.Required("--out")}");
        return 0;
    }

    private static byte[] Compress(byte[] data, string? password, Opts o, Ctx c)
    {
        // Defaults are 150 dpi and quality 72, and images are included unless --no-images is
        // given. The engine's summary is printed per file, so a batch shows it before each "done"
        // line.
        var result = PdfEngine.Compress(data, new CompressOptions(
            o.Int("--dpi", 150), o.Int("--quality", 72),
            !o.Flag("--no-images")), password);
        c.Out.WriteLine(result.Summary);
        return result.Data;
    }

    private static byte[] SignImage(byte[] data, string? password, Opts o)
    {
        // The PNG must exist; it is read whole into memory before the PDF is touched.
        var png = File.ReadAllBytes(InputFile(o.Required("--image")));
        // x and y stay null unless given; the fallback 0 is never used because Double runs only
        // when the option is present.
        double? x = o.Option("--x") is not null ? o.Double("--x", 0) : null;
        double? y = o.Option("--y") is not null ? o.Double("--y", 0) : null;
        // Defaults are the last page, the bottom-right anchor and a width of 140.
        return PdfEngine.StampImage(data, png, new StampImageOptions(
            o.Option("--pages") ?? "last", ParseCorner(o.Option("--anchor") ?? "bottom-right"),
            x, y, o.Double("--width", 140), 36), password);
    }

    private static byte[] Annotate(byte[] data, string? password, Opts o)
    {
        // Page defaults to 1 and the point defaults to x 72, y 72 for both kinds.
        int page = o.Int("--page", 1);
        double x = o.Double("--x", 72), y = o.Double("--y", 72);
        // --highlight picks a highlight box with --width and --height (default 0) and optional
        // --color (default FFEB3B). Otherwise it is a note that needs --note text and always uses
        // FFEB3B.
        var spec = o.Flag("--highlight")
            ? new AnnotationSpec(AnnotationKind.Highlight, page, x, y, o.Double("--width", 0), o.Double("--height", 0),
                               o.Option("--text") ?? "", o.Option("--author") ?? "", o.Option("--color") ?? "FFEB3B")
            : new AnnotationSpec(AnnotationKind.Note, page, x, y, 0, 0, o.Required("--note"),
                               o.Option("--author") ?? "", "FFEB3B");
        // The single spec goes in as a one-element collection.
        return PdfEngine.Annotate(data, [spec], password);
    }

    /// <summary>
    /// Info has no edition check, so it works in every edition.
    /// </summary>
    private static int Info(string[] args, Ctx c)
    {
        var o = new Opts(args);
        if (o.Positional.Length != 1) throw new ArgumentException("Give exactly one input file.");
        var path = InputFile(o.Positional[0]);
        var data = File.ReadAllBytes(path);
        // Asking NeedsPassword first lets a locked file with no password exit 0 with a short hint
        // instead of an engine error.
        if (PdfEngine.NeedsPassword(data) && o.Password() is null)
        {
            c.Out.WriteLine($"{Path.GetFileName(path)}: password-protected; give --password to see more.");
            return 0;
        }
        // Password is resolved again here, so an "@file" password is read a second time.
        var info = PdfEngine.Info(data, o.Password());
        c.Out.WriteLine($"File:        {Path.GetFileName(path)} ({info.SizeBytes:N0} bytes)");
        c.Out.WriteLine($"PDF version: {info.Version}{(info.IsEncrypted ? "  (password-protected)" : "")}");
        c.Out.WriteLine($"Pages:       {info.PageCount}");
        // Pages are grouped by size rounded to whole points and by rotation. For example, three
        // 612 x 792 pages and one of them rotated 90 print two lines. Describe receives zero-based
        // page indices.
        foreach (var group in info.Pages.GroupBy(p => (Math.Round(p.WidthPoints), Math.Round(p.HeightPoints), p.Rotation)))
        {
            c.Out.WriteLine($"  {PageSpec.Describe(group.Select(p => p.Number - 1).ToList())}: " +
                $"{group.Key.Item1:0} x {group.Key.Item2:0} pt{(group.Key.Item3 != 0 ? $", rotated {group.Key.Item3}" : "")}");
        }
        if (info.Title.Length > 0) c.Out.WriteLine($"Title:       {info.Title}");
        if (info.Author.Length > 0) c.Out.WriteLine($"Author:      {info.Author}");
        if (info.Producer.Length > 0) c.Out.WriteLine($"Producer:    {info.Producer}");
        // Created is optional and is printed only when present, as year-month-day.
        if (info.Created is { } created) c.Out.WriteLine($"Created:     {created:yyyy-MM-dd}");
        c.Out.WriteLine($"Form fields: {info.FormFields}   Annotations: {info.Annotations}");
        return 0;
    }

    private static int Merge(string[] args, Ctx c)
    {
        var o = new Opts(args);
        // Two or more inputs are required, but the same file may be named twice.
        if (o.Positional.Length < 2) throw new ArgumentException("Give at least two files to merge.");
        var pw = o.Password();
        var inputs = new List<MergeInput>();
        var files = new List<string>();
        foreach (var part in o.Positional)
        {
            // "a.pdf@1-3" keeps only those pages of a.pdf.
            var at = part.LastIndexOf('@');
            // "scan.pdf@1-3" has its last '@' at index 8, so the file is "scan.pdf" and the ranges
            // are "1-3". A '@' at index 0 or 1 is left as part of the name.
            var file = at > 1 ? part[..at] : part;
            string? ranges = at > 1 ? part[(at + 1)..] : null;
            // Every input is read fully into memory and opened with the same password.
            inputs.Add(new MergeInput(File.ReadAllBytes(InputFile(file)), ranges, pw));
            files.Add(file);
        }
        var output = o.Required("--out");
        // WriteOutput only compares against one input, so every merged file is checked here
        // against --out first.
        if (files.Any(f => string.Equals(Path.GetFullPath(f), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("The output file is the input file. Choose another name; PageBench never replaces the original.");
        // The first input is passed only to satisfy WriteOutput's own same-file check.
        WriteOutput(output, PdfEngine.Merge(inputs), o.Positional[0], force: o.Flag("--force"));
        c.Out.WriteLine($"Saved {output}");
        return 0;
    }

    private static int Split(string[] args, Ctx c)
    {
        var o = new Opts(args);
        if (o.Positional.Length != 1) throw new ArgumentException("Give exactly one input file.");
        var path = InputFile(o.Positional[0]);
        var data = File.ReadAllBytes(path);
        var pw = o.Password();
        var dir = o.Required("--out-dir");
        IReadOnlyList<SplitPart> parts;
        // When several split options are given, --ranges wins over --every, which wins over
        // --each.
        if (o.Option("--ranges") is { } ranges) parts = PdfEngine.SplitByRanges(data, ranges, pw);
        else if (o.Option("--every") is not null) parts = PdfEngine.SplitEvery(data, o.Int("--every", required: true), pw);
        else if (o.Flag("--each")) parts = PdfEngine.SplitEachPage(data, pw);
        else throw new ArgumentException("Say how to split: --ranges \"1-3;4-9\", --every N or --each.");

        // Part files are named after the input plus the part's label, e.g. report-1-3.pdf if the
        // label is "1-3".
        var baseName = Path.GetFileNameWithoutExtension(path);
        for (var i = 0; i < parts.Count; i++)
        {
            var target = Path.Combine(dir, $"{baseName}-{parts[i].Label}.pdf");
            // Parts are written one by one, so an existing part without --force stops the loop
            // after the earlier parts were already saved.
            WriteOutput(target, parts[i].Data, path, force: o.Flag("--force"));
            c.Out.WriteLine($"Saved {target}");
        }
        return 0;
    }

    private static int Fill(string[] args, Ctx c)
    {
        var o = new Opts(args);
        if (o.Positional.Length != 1) throw new ArgumentException("Give exactly one input file.");
        // The licence is checked after the argument count but before the file is read, for both
        // --list and filling.
        if (!c.Allow(Feature.FillForm)) return 2;
        var path = InputFile(o.Positional[0]);
        var data = File.ReadAllBytes(path);
        // --list prints one tab-separated line per field: name, kind, current value, and a
        // read-only marker.
        if (o.Flag("--list"))
        {
            var fields = PdfEngine.ListFields(data, o.Password());
            if (fields.Count == 0) { c.Out.WriteLine("This PDF has no fillable form fields."); return 0; }
            foreach (var f in fields)
                c.Out.WriteLine($"{f.Name}\t{f.Kind}\t{f.Value}{(f.ReadOnly ? "\t(read-only)" : "")}");
            return 0;
        }
        var valuesPath = InputFile(o.Required("--values"));
        Dictionary<string, string> values;
        try
        {
            // The whole values file is read as text and parsed; the using disposes the
            // JsonDocument once the dictionary is built.
            using var json = JsonDocument.Parse(File.ReadAllText(valuesPath));
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("--values must be a JSON object: {\"FieldName\": \"value\"}.");
            // String values are taken as they are, while numbers, objects and arrays become their
            // JSON text, so 42 fills "42". Keys ignore case, so "Name" and "name" in one file make
            // ToDictionary throw an ArgumentException.
            values = json.RootElement.EnumerateObject().ToDictionary(
                p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString(),
                StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are rewrapped here. The ArgumentException for a non-object
            // root passes straight through, and both end in Fail with usage.
            throw new ArgumentException("--values is not valid JSON.");
        }
        var result = PdfEngine.FillForm(data, values, o.Password());
        var output = o.Required("--out");
        WriteOutput(output, result.Data, path, force: o.Flag("--force"));
        c.Out.WriteLine($"Filled {result.Filled} field{(result.Filled == 1 ? "" : "s")}. Saved {output}");
        foreach (var name in result.UnknownFields) c.Err.WriteLine($"No such field: {name}");
        foreach (var name in result.NotFilled) c.Err.WriteLine($"Could not fill: {name}");
        // The filled PDF is saved even when some names were unknown or unfillable; that case exits
        // 1.
        return result.UnknownFields.Count + result.NotFilled.Count == 0 ? 0 : 1;
    }

    private static int Images(string[] args, Ctx c)
    {
        var o = new Opts(args);
        if (o.Positional.Length != 1) throw new ArgumentException("Give exactly one input file.");
        if (!c.Allow(Feature.ExportImages)) return 2;
        var path = InputFile(o.Positional[0]);
        var data = File.ReadAllBytes(path);
        var pw = o.Password();
        // The page count is needed first so page words such as end and last can be resolved.
        var total = PageRenderer.PageCount(data, pw);
        // A missing --pages passes null to PageSpec.Parse.
        var pages = PageSpec.Parse(o.Option("--pages"), total, true);
        var dir = o.Required("--out-dir");
        var baseName = Path.GetFileNameWithoutExtension(path);
        foreach (var page in PageRenderer.ExportPages(data, pages, o.Int("--dpi", 150), pw))
        {
            // Page numbers are padded to three digits, e.g. report-page-007.png; page 1234 keeps
            // all four digits.
            var target = Path.Combine(dir, $"{baseName}-page-{page.PageNumber:000}.png");
            WriteOutput(target, page.PngBytes, path, force: o.Flag("--force"));
            c.Out.WriteLine($"Saved {target} ({page.Width} x {page.Height})");
        }
        return 0;
    }

    private static async Task<int> LicenseAsync(string[] args, Ctx c)
    {
        // The licence is initialised before any subcommand, including status.
        AppLicense.Initialize();
        // The subcommand ignores case; a missing one gives null and falls through to the usage
        // message.
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "status":
                c.Out.WriteLine(AppLicense.StatusText());
                c.Out.WriteLine(AppLicense.IsPaidEdition ? "Paid features are on." : EditionPolicy.FreeNote);
                return 0;
            case "trial":
                // A wrong argument count breaks out of the switch to the shared usage message
                // below.
                if (args.Length != 2) break;
                // Progress lines from the licence code are written straight to the output writer
                // as they arrive.
                var (okTrial, trialMsg) = await AppLicense.StartTrialAsync(args[1], s => c.Out.WriteLine(s));
                if (!okTrial) { c.Err.WriteLine(trialMsg); return 2; }
                c.Out.WriteLine(AppLicense.StatusText());
                return 0;
            case "activate":
                if (args.Length != 3) break;
                var (ok, msg) = await AppLicense.ActivateAsync(args[1], args[2], s => c.Out.WriteLine(s));
                if (!ok) { c.Err.WriteLine(msg); return 2; }
                c.Out.WriteLine(AppLicense.StatusText());
                return 0;
        }
        return Fail(c.Err, "Use: license status | license trial <email> | license activate <key> <email>");
    }

    /// <summary>Per-run state: the writers and the edition, resolved once - from the caller's answer when one was
    /// handed in, otherwise from the license.</summary>
    private sealed class Ctx
    {
        /// <summary>
        /// Caller-supplied edition answer, used instead of the licence when present.
        /// </summary>
        private readonly Func<bool>? _isPaid;
        /// <summary>
        /// Cached edition; null until Paid is first read, then fixed for the rest of the run.
        /// </summary>
        private bool? _paid;

        public Ctx(TextWriter output, TextWriter error, Func<bool>? isPaid) { _isPaid = isPaid; Out = output; Err = error; }

        public TextWriter Out { get; }
        public TextWriter Err { get; }

        /// <summary>
        /// Computed only on first use, so commands that never call Allow never initialise the
        /// licence or call the callback.
        /// </summary>
        public bool Paid
        {
            get
            {
                if (_paid is { } known) return known;
                if (_isPaid is not null) return (_paid = _isPaid()).Value;
                AppLicense.Initialize();
                return (_paid = AppLicense.IsPaidEdition).Value;
            }
        }

        /// <summary>Returns whether the feature may run in this edition; when it may not, says why on the error
        /// writer.</summary>
        public bool Allow(Feature f)
        {
            // EditionPolicy decides from the feature and the cached edition; on refusal its
            // explanation goes to the error writer and the caller returns 2.
            if (EditionPolicy.CanUse(f, Paid)) return true;
            Err.WriteLine(EditionPolicy.NeedsLicense(f));
            return false;
        }
    }

    /// <summary>Option and flag parsing: an option takes the argument after it, a flag stands alone, and
    /// everything else is a positional argument.</summary>
    private sealed class Opts
    {
        /// <summary>
        /// Only these tokens stand alone. Any other token starting with "--" takes the next
        /// argument as its value.
        /// </summary>
        private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase)
        {
            "--each", "--list", "--behind", "--no-images", "--force", "--highlight",
            "--no-print", "--no-copy", "--no-modify", "--no-annotate", "--no-forms", "--no-assemble", "--aes128",
        };
        private readonly string[] _args;

        /// <summary>
        /// Positional arguments are worked out once here, while option lookups scan the raw
        /// arguments on every call.
        /// </summary>
        public Opts(string[] args) { _args = args; Positional = Strip(_args); }

        public string[] Positional { get; }

        /// <summary>
        /// For ["a.pdf", "--pages", "1-3", "--force", "b.pdf"] the result is ["a.pdf", "b.pdf"].
        /// "1-3" is skipped as a value, and --force is a flag, so nothing after it is skipped.
        /// </summary>
        private static string[] Strip(string[] args)
        {
            var pos = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                // Only a double hyphen marks an option, so a value such as "-90" after --degrees
                // is kept as a value.
                if (args[i].StartsWith("--", StringComparison.Ordinal))
                {
                    if (!Flags.Contains(args[i])) i++;
                }
                else pos.Add(args[i]);
            }
            return pos.ToArray();
        }

        public string? Option(string name)
        {
            // Only the first occurrence counts, matched ignoring case.
            var i = Array.FindIndex(_args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return null;
            // A value that is missing or starts with "--" is refused, so "--out --force" fails
            // rather than naming a file "--force".
            if (i + 1 >= _args.Length || _args[i + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"{name} needs a value.");
            return _args[i + 1];
        }

        public string Required(string name) => Option(name) ?? throw new ArgumentException($"{name} is needed.");
        /// <summary>
        /// A flag counts wherever it appears, in any letter case.
        /// </summary>
        public bool Flag(string name) => _args.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));

        public int Int(string name, int fallback = 0, bool required = false)
        {
            var v = required ? Required(name) : Option(name);
            if (v is null) return fallback;
            // Only a leading sign is allowed: "-90" parses, but " 5", "1,000" and "1.5" are
            // refused. Parsing is culture-independent.
            if (!int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
                throw new ArgumentException($"{name} needs a whole number, not '{v}'.");
            return n;
        }

        /// <summary>
        /// Overload for required-only calls; the fallback 0 is reached only when required is false.
        /// </summary>
        public int Int(string name, bool required) => Int(name, 0, required);

        public double Double(string name, double fallback)
        {
            var v = Option(name);
            if (v is null) return fallback;
            // Invariant culture with NumberStyles.Float accepts "0.25" and "2.5e1", surrounding
            // spaces and a sign, but refuses the comma decimal "0,25".
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                throw new ArgumentException($"{name} needs a number, not '{v}'.");
            return d;
        }

        /// <summary>A password may be given as "@file" so it does not sit in the command line history or process list.</summary>
        public string? Secret(string name)
        {
            var v = Option(name);
            if (v is null) return null;
            // "@pw.txt" yields the first line of that file, resolved from the current directory;
            // an empty file yields an empty password rather than null.
            return v.StartsWith('@') ? File.ReadLines(v[1..]).FirstOrDefault() ?? "" : v;
        }

        /// <summary>
        /// --password wins over PAGEBENCH_PASSWORD, and the variable is read only when the option
        /// is absent; with neither, the result is null.
        /// </summary>
        public string? Password() => Secret("--password") ?? Environment.GetEnvironmentVariable("PAGEBENCH_PASSWORD");
    }
}
