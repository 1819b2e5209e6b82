/*
 * Performs page-level PDF work: compression, form listing, filling and flattening, rotating,
 * deleting, extracting, reordering, merging and splitting, password protection, inspection, and
 * drawing watermarks, page numbers, image stamps and annotations. Each public method takes bytes,
 * opens them through PdfIo with the caller's password, edits or copies the document, and returns
 * new bytes from PdfIo.Save. Page selections go through PageSpec.Parse, whose 0-based results
 * index doc.Pages directly. Most in-place edits call DropEncryption just before saving, so their
 * output opens without a password. Failures surface as PdfEngineException carrying a PdfFailure
 * kind.
 */
using System.Globalization;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace PageBench.Core.Pdf;

/// <summary>
/// Page-level operations on PDF files. Every operation takes the source PDF
/// as bytes, opens it through <see cref="PdfIo"/>, and hands back the new
/// PDF as bytes.
/// </summary>
public static class PdfEngine
{
    // ----- Compress -------------------------------------------------------

    /// <summary>
    /// Downsamples large JPEG images, merges duplicate images and flate-compresses
    /// unfiltered streams. Returns the original when the result is not smaller
    /// — the call never reports that it grew a file.
    /// </summary>
    public static CompressResult Compress(byte[] data, CompressOptions? options = null, string? password = null)
    {
        // A null options argument falls back to the record defaults: a 150 DPI cap, JPEG quality
        // 72, and image shrinking on.
        options ??= new CompressOptions();
        // Modify mode is required because image streams, dictionary entries and references are
        // rewritten in place. A missing or wrong password surfaces from PdfIo.Open as a
        // PdfEngineException.
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);

        // These settings make the save itself flate content streams at the strongest level, on top
        // of the explicit Zip calls below.
        doc.Options.NoCompression = false;
        doc.Options.CompressContentStreams = true;
        doc.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;

        // The same object array is walked by the shrink pass, the merge pass and the zip loop.
        var objects = doc.Internals.GetAllObjects();

        var shrunk = 0;
        var flated = 0;

        if (options.ShrinkImages)
            shrunk = ShrinkImages(doc, objects, options);

        // Merging runs after shrinking, so the hashes compare the re-encoded bytes and the updated
        // /Width and /Height.
        var merged = MergeDuplicateImages(doc, objects);

        foreach (var obj in objects)
        {
            // Only objects that carry a stream are considered.
            if (obj is not PdfDictionary d || d.Stream is not { } s) continue;
            if (s.Length < 128) continue;
            // Only streams of at least 128 bytes with no /Filter are zipped. Any filtered stream
            // is skipped, including images just re-encoded by ShrinkImages, which keep /DCTDecode.
            if (d.Elements.ContainsKey("/Filter")) continue; // already encoded: leave as is
            // Each zipped stream counts toward StreamsCompressed.
            s.Zip();
            flated++;
        }

        // Encryption is removed before the save, so the output opens without a password even when
        // the input needed one.
        PdfIo.DropEncryption(doc);
        var outBytes = PdfIo.Save(doc);

        // Compression can lose on a PDF that is already lean. Never hand back
        // a bigger file than we were given.
        if (outBytes.Length >= data.Length)
            return new CompressResult(data, data.Length, data.Length, false, 0, 0, 0);

        // Improved is true only on this path. The fallback above reports zeros for all three
        // counters, because its data is the untouched input.
        return new CompressResult(outBytes, data.Length, outBytes.Length, true, shrunk, merged, flated);
    }

    /// <summary>Re-encode every plain RGB JPEG image, downsampled to the DPI cap of its largest page.</summary>
    private static int ShrinkImages(PdfDocument doc, PdfObject[] objects, CompressOptions o)
    {
        // Image XObjects, with the largest pixel cap of any page that uses
        // them, so the cap is taken from the most demanding use.
        var maxDpi = new Dictionary<int, double>();
        // The first pass maps the object number of each image listed in a page's /XObject
        // dictionary to a pixel cap for its long side.
        foreach (var p in doc.Pages)
        {
            // Images not referenced directly from a page's /XObject dictionary get no cap, and the
            // second loop skips them.
            if (p.Resources?.Elements.GetDictionary("/XObject") is not { } xobjects) continue;
            // MaxImageDpi is clamped to 36–600 and then applied to the page's long side in inches.
            // For example, a 612 x 792 pt page at 150 DPI gives 792 / 72 * 150 = 1650 pixels.
            var cap = Math.Max(p.Width.Point, p.Height.Point) / 72.0 * Math.Clamp(o.MaxImageDpi, 36, 600);
            foreach (var key in xobjects.Elements.Keys.ToList())
            {
                // Only indirect references carry an object number to key on. Direct entries are
                // skipped.
                if (xobjects.Elements[key] is not PdfReference r) continue;
                // When an image appears on several pages, the largest cap wins. An image on both a
                // small page and a large page is capped for the large one.
                maxDpi[r.ObjectNumber] = Math.Max(maxDpi.GetValueOrDefault(r.ObjectNumber), cap);
            }
        }

        var n = 0;
        foreach (var obj in objects)
        {
            if (obj is not PdfDictionary d || d.Stream is not { } st) continue;
            if (d.Elements.GetName("/Subtype") != "/Image") continue;
            // Images with no recorded cap are left alone.
            if (!maxDpi.TryGetValue(obj.ReferenceNotNull.ObjectNumber, out var dpiCap)) continue;
            if (!IsPlainRgbJpeg(d)) continue;

            var pw = d.Elements.GetInteger("/Width");
            var ph = d.Elements.GetInteger("/Height");
            var longSide = Math.Max(pw, ph);
            // The scale is never above 1, so an image is never upsampled. For example, a
            // 3300-pixel long side under a 1650 cap gives 0.5. A zero width and height give
            // infinity, which Min turns into 1.
            var scale = Math.Min(1.0, dpiCap / longSide);

            try
            {
                // The raw stream bytes are the JPEG data, since IsPlainRgbJpeg admitted only a
                // lone DCTDecode filter. A null decode result skips the image.
                using var bitmap = SKBitmap.Decode(st.Value);
                if (bitmap is null) continue;
                // The target size is rounded and never falls below 1 pixel per side.
                var tw = Math.Max(1, (int)Math.Round(pw * scale));
                var th = Math.Max(1, (int)Math.Round(ph * scale));
                // At a scale of 0.98 or more, the size change is negligible. The bitmap is copied
                // at full size and only re-encoded at the new quality.
                using var small = scale < 0.98
                    ? bitmap.Resize(new SKImageInfo(tw, th),
                        new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                    : bitmap.Copy();
                if (small is null) continue;

                using var img = SKImage.FromBitmap(small);
                // The requested quality is clamped to 30–95 before encoding.
                using var jpeg = img.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(o.JpegQuality, 30, 95))!;
                var bytes = jpeg.ToArray();
                // A result must be at least 5% smaller to be kept. A 100,000-byte stream needs
                // output under 95,000 bytes.
                if (bytes.Length >= st.Length * 0.95) continue; // not worth touching

                // The stream content is replaced, and /Filter stays /DCTDecode because the output
                // is still JPEG. Width and height are rewritten so the dictionary matches the new
                // pixel size.
                st.Value = bytes;
                d.Elements.SetInteger("/Width", small.Width);
                d.Elements.SetInteger("/Height", small.Height);
                n++;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
            {
                // codec refuses this particular stream: leave the original pixels
            }
        }
        // Returns how many images were actually replaced, not how many were tried.
        return n;
    }

    /// <summary>
    /// Only an 8-bit RGB <c>/DCTDecode</c> stream without a decode array or
    /// mask may be recompressed.
    /// </summary>
    private static bool IsPlainRgbJpeg(PdfDictionary d)
    {
        // /Filter may be a single name or a one-element array. A chain of several filters is
        // rejected.
        var f = d.Elements["/Filter"];
        bool dct = f switch
        {
            PdfName n => n.Value == "/DCTDecode",
            PdfArray { Elements.Count: 1 } a when a.Elements[0] is PdfName n => n.Value == "/DCTDecode",
            _ => false
        };
        if (!dct) return false;
        // Only the /DeviceRGB name is accepted. Every other color space is rejected.
        if (d.Elements.GetName("/ColorSpace") != "/DeviceRGB") return false;
        if (d.Elements.ContainsKey("/Decode") || d.Elements.ContainsKey("/Mask") || d.Elements.GetBoolean("/ImageMask")) return false;
        return d.Elements.GetInteger("/BitsPerComponent") == 8;
    }

    /// <summary>
    /// Turn byte-identical unmasked image streams into one object and point
    /// every reference to a duplicate at the first copy.
    /// </summary>
    private static int MergeDuplicateImages(PdfDocument doc, PdfObject[] objects)
    {
        // canonical maps an image fingerprint to the first object seen with it. replace maps each
        // later duplicate's object number to that first object.
        var canonical = new Dictionary<string, PdfObject>();
        var replace = new Dictionary<int, PdfObject>();

        // Visit recurses through direct dictionaries and arrays and swaps each reference to a
        // duplicate for a reference to its canonical copy. References are not followed, so
        // indirect objects are reached only from the outer loop over all objects.
        void Visit(PdfItem item)
        {
            if (item is PdfDictionary d)
            {
                // The keys are copied to a list because entries are reassigned inside the loop.
                foreach (var key in d.Elements.Keys.ToList())
                {
                    var element = d.Elements[key];
                    if (element is PdfReference r && replace.TryGetValue(r.ObjectNumber, out var by))
                        d.Elements[key] = by.Reference;
                    else if (element is PdfDictionary or PdfArray)
                        Visit(element);
                }
            }
            else if (item is PdfArray a)
            {
                for (var i = 0; i < a.Elements.Count; i++)
                {
                    var element = a.Elements[i];
                    if (element is PdfReference r && replace.TryGetValue(r.ObjectNumber, out var by))
                        a.Elements[i] = by.Reference;
                    else if (element is PdfDictionary or PdfArray)
                        Visit(element);
                }
            }
        }

        foreach (var obj in objects)
        {
            if (obj is not PdfDictionary d || d.Stream is not { } s) continue;
            if (d.Elements.GetName("/Subtype") != "/Image") continue;
            // Images that carry a soft mask or a mask are never merged.
            if (d.Elements.ContainsKey("/SMask") || d.Elements.ContainsKey("/Mask")) continue;
            // The key joins width, height, bits per component, the color space and filter entries,
            // and a SHA-256 of the stream bytes. Two images merge only when both their
            // dictionaries and their content agree.
            var key = $"{d.Elements.GetInteger("/Width")}x{d.Elements.GetInteger("/Height")}"
                    + $"|{d.Elements.GetInteger("/BitsPerComponent")}|{d.Elements["/ColorSpace"]}|{d.Elements["/Filter"]}"
                    + $"|{Convert.ToHexString(SHA256.HashData(s.Value))}";
            // The first image seen with a given key stays canonical. Each later match is recorded
            // for redirection.
            if (canonical.TryGetValue(key, out var first))
                replace[obj.ReferenceNotNull.ObjectNumber] = first;
            else
                canonical[key] = obj;
        }

        // With no duplicates, the reference walk is skipped entirely.
        if (replace.Count == 0) return 0;
        // Every dictionary and array object is visited, so references held in page resources and
        // in any other object are redirected.
        foreach (var obj in objects)
            if (obj is PdfDictionary or PdfArray) Visit(obj);
        // The count is the number of duplicate objects redirected.
        return replace.Count;
    }
    // ----- Forms ----------------------------------------------------------

    public static List<FormFieldInfo> ListFields(byte[] data, string? password = null)
    {
        // Import mode is enough here, because listing never writes the document back.
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Import);
        var list = new List<FormFieldInfo>();
        // HasForm guards doc.AcroForm: a PDF with no /AcroForm gives an empty list.
        if (!HasForm(doc)) return list;
        // AllFields flattens the field tree into terminal fields, keeping radio groups whole.
        foreach (var f in AllFields(doc.AcroForm.Fields))
            list.Add(new FormFieldInfo(f.Name, KindOf(f), ValueText(f), f.ReadOnly));
        return list;
    }

    /// <summary>
    /// Field names the form does not have come back in
    /// <see cref="FillResult.UnknownFields"/> — a typo'd name must never turn
    /// silently into a reported success. A match that fails to apply (a
    /// read-only field, a value outside a list's options, a push button) goes
    /// to <see cref="FillResult.NotFilled"/>, and the file is still written.
    /// </summary>
    public static FillResult FillForm(byte[] data, IReadOnlyDictionary<string, string> values, string? password = null)
    {
        PdfIo.EnsureFonts();
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        // A PDF with no form, or with an empty field list, throws NothingToDo, and no output is
        // produced.
        if (!HasForm(doc) || doc.AcroForm.Fields.Count == 0)
            throw new PdfEngineException(PdfFailure.NothingToDo, "This PDF has no fillable form fields.");
        // Incoming names are matched case-insensitively against the fields' full names.
        var afields = AllFields(doc.AcroForm.Fields).ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);
        var notFound = new List<string>();
        var notApplied = new List<string>();
        var filledCount = 0;

        // Each requested pair goes one of three ways. An unknown name goes to notFound, a
        // read-only field goes to notApplied, and any other field is set according to its type.
        foreach (var (name, value) in values)
        {
            if (!afields.TryGetValue(name, out var field)) { notFound.Add(name); continue; }
            if (field.ReadOnly) { notApplied.Add(name); continue; }
            try
            {
                switch (field)
                {
                    case PdfTextField tf: tf.Text = value; break;
                    // IsYes decides the state: recognised affirmative words check the box, and any
                    // other text unchecks it.
                    case PdfCheckBoxField cb: cb.Checked = IsYes(value); break;
                    case PdfComboBoxField cmb:
                    {
                        var options = cmb.Elements.GetArray("/Opt");
                        // Combo matching compares against option display text where a pair has
                        // one. A matched option writes its export value. An unmatched value is
                        // written as typed, so a combo accepts free text where a list box does
                        // not.
                        var idx = IndexOfOption(options, value);
                        cmb.Elements.SetString(PdfAcroField.Keys.V, idx >= 0 ? ExportOf(options!, idx) : value);
                        break;
                    }
                    case PdfListBoxField lb:
                    {
                        var options = lb.Elements.GetArray("/Opt");
                        var idx = IndexOfOption(options, value);
                        // `continue` here moves to the next requested pair, so filledCount is not
                        // incremented.
                        if (idx < 0) { notApplied.Add(name); continue; }
                        lb.Elements.SetString(PdfAcroField.Keys.V, ExportOf(options!, idx));
                        break;
                    }
                    case PdfRadioButtonField rb:
                    {
                        // RadioIndex accepts either a widget index or an appearance state name.
                        var idx = RadioIndex(rb, value);
                        if (idx < 0) { notApplied.Add(name); continue; }
                        SelectRadio(rb, idx, value);
                        break;
                    }
                    // Push buttons, signatures and any other kind are reported as not filled.
                    default:
                        notApplied.Add(name);
                        continue;
                }
                // A field is counted only when its case broke out of the switch normally.
                filledCount++;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                                            or NullReferenceException or InvalidCastException
                                            or NotImplementedException)
            {
                // A library exception while setting one field marks only that field as not filled.
                // The remaining values are still applied.
                notApplied.Add(name);
            }
        }

        // NeedAppearances tells viewers to draw the values themselves: the
        // output stays text.
        doc.AcroForm.Elements.SetBoolean(PdfAcroForm.Keys.NeedAppearances, true);
        PdfIo.DropEncryption(doc);
        // The file is returned even when nothing was filled. The caller reads the count and the
        // two lists to know what happened.
        return new FillResult(PdfIo.Save(doc), filledCount, notFound, notApplied);
    }

    /// <summary>
    /// Draws every widget's current value into its page, removes the widgets
    /// and the form, and returns the flattened PDF.
    /// </summary>
    public static byte[] Flatten(byte[] data, string? password = null)
    {
        PdfIo.EnsureFonts();
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);

        var drawn = 0;
        // Each page's widget annotations are collected first. Other annotations, such as notes and
        // links, stay on the page.
        foreach (var page in doc.Pages)
        {
            if (page.Annotations is null || page.Annotations.Count == 0) continue;

            var widgets = new List<PdfDictionary>();
            for (var i = 0; i < page.Annotations.Count; i++)
            {
                var a = page.Annotations[i];
                // Only annotations whose subtype is /Widget are drawn and removed.
                if (a.Elements.GetName(PdfAnnotation.Keys.Subtype) == "/Widget")
                    widgets.Add(a);
            }
            if (widgets.Count == 0) continue;

            // Draw first, detach second.
            using (var gfx = XGraphics.FromPdfPage(page))
                foreach (var widget in widgets)
                    DrawWidget(gfx, page, widget);

            // Backward and in place: no enumerator on the very collection
            // being emptied underneath it.
            foreach (var widget in widgets)
            {
                // /Annots is read again for each widget. A reference entry is resolved to its
                // object before comparing, so both direct and indirect entries match.
                var annots = page.Elements.GetArray("/Annots");
                if (annots is null) continue;
                for (var i = annots.Elements.Count - 1; i >= 0; i--)
                {
                    var item = annots.Elements[i];
                    var referenced = (item as PdfReference)?.Value ?? item;
                    // This is an identity comparison against the widget object taken from
                    // page.Annotations. Each removal counts toward drawn.
                    if (referenced == widget)
                    {
                        annots.Elements.RemoveAt(i);
                        drawn++;
                    }
                }
            }
        }

        // Without the form, viewers do not regenerate appearances over the
        // drawn values.
        doc.Internals.Catalog.Elements.Remove("/AcroForm");
        // The /AcroForm entry is already gone from doc, so HadForm reopens the original bytes to
        // check for it. A form that has no widgets still produces output, while a file with
        // neither widgets nor a form throws NothingToDo.
        if (drawn == 0 && !HadForm(data, password))
            throw new PdfEngineException(PdfFailure.NothingToDo, "This PDF has no form fields to flatten.");
        PdfIo.DropEncryption(doc);
        return PdfIo.Save(doc);
    }

    /// <summary>
    /// Opens a separate Import-mode copy, so the document being flattened is not consulted.
    /// </summary>
    private static bool HadForm(byte[] data, string? password)
    {
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Import);
        return HasForm(doc);
    }

    /// <summary>
    /// True when the catalog carries an <c>/AcroForm</c> entry. Check this
    /// before touching <c>PdfDocument.AcroForm</c>.
    /// </summary>
    internal static bool HasForm(PdfDocument doc) =>
        doc.Internals.Catalog.Elements.ContainsKey("/AcroForm");

    /// <summary>
    /// Recurses into fields that have kids, except radio groups. A radio group's kids are the
    /// buttons that RadioIndex and SelectRadio choose among, so the group is yielded as one field.
    /// </summary>
    private static IEnumerable<PdfAcroField> AllFields(PdfAcroField.PdfAcroFieldCollection fields)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            if (f.HasKids && f is not PdfRadioButtonField)
                foreach (var child in AllFields(f.Fields)) yield return child;
            else
                yield return f;
        }
    }

    /// <summary>
    /// Any field type not listed here maps to FieldKind.Other.
    /// </summary>
    private static FieldKind KindOf(PdfAcroField f) => f switch
    {
        PdfTextField => FieldKind.Text,
        PdfCheckBoxField => FieldKind.CheckBox,
        PdfRadioButtonField => FieldKind.RadioButton,
        PdfComboBoxField => FieldKind.ComboBox,
        PdfListBoxField => FieldKind.ListBox,
        PdfPushButtonField => FieldKind.PushButton,
        PdfSignatureField => FieldKind.Signature,
        _ => FieldKind.Other
    };

    /// <summary>
    /// A checkbox reads as "yes"/"no"; every other field reads its /V, which
    /// may be a string or a name ('/Off', '/Choice2').
    /// </summary>
    private static string ValueText(PdfAcroField f) => f switch
    {
        PdfCheckBoxField cb => cb.Checked ? "yes" : "no",
        _ => Text(f.Value)
    };

    /// <summary>
    /// For example, a name such as /Choice2 gives "Choice2". Other items fall back to ToString, and
    /// a result wrapped in parentheses, such as "(abc)", loses them to give "abc".
    /// </summary>
    private static string Text(PdfItem? v) => v switch
    {
        null => "",
        PdfString s => s.Value,
        PdfStringObject o => o.Value,
        PdfName n => n.Value.TrimStart('/'),
        _ => v.ToString() is { Length: > 1 } t && t[0] == '(' && t[^1] == ')' ? t[1..^1] : v.ToString() ?? ""
    };

    /// <summary>
    /// The value is trimmed and lower-cased first, so " Yes " checks the box, while "no" and ""
    /// uncheck it.
    /// </summary>
    private static bool IsYes(string v) =>
        v.Trim().ToLowerInvariant() is "yes" or "true" or "on" or "checked" or "1" or "x" or "y";

    /// Combo/list choices may be simple strings or [export, display] pairs.
    private static int IndexOfOption(PdfArray? options, string value)
    {
        // A field without an /Opt array matches nothing.
        if (options is null) return -1;
        for (var i = 0; i < options.Elements.Count; i++)
        {
            // For an [export, display] pair, only the display string is compared, and the export
            // string is used only when the second entry is not a string. For example, [(US)
            // (United States)] matches "united states" but not "US".
            var name = options.Elements[i] switch
            {
                PdfString s => s.Value,
                PdfArray { Elements.Count: > 1 } pair when pair.Elements[1] is PdfString ds => ds.Value,
                PdfArray { Elements.Count: > 0 } pair when pair.Elements[0] is PdfString es => es.Value,
                _ => null
            };
            // The comparison ignores case, and the first matching option wins.
            if (name is not null && name.Equals(value, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// Export value of the choice at <paramref name="idx"/> (combo/list).
    private static string ExportOf(PdfArray options, int idx) =>
        options.Elements[idx] switch
        {
            PdfString s => s.Value,
            PdfArray { Elements.Count: > 0 } pair when pair.Elements[0] is PdfString e => e.Value,
            var other => Text(other)
        };

    /// <summary>Write a real /V the viewer resolves through the widget's AP /N states.</summary>
    private static void SelectRadio(PdfRadioButtonField r, int idx, string value)
    {
        // The requested value is trimmed and loses a leading slash, so "/Yes" and "Yes" are
        // treated alike.
        var wanted = value.Trim().TrimStart('/');
        // These are the chosen widget's appearance states other than Off.
        var states = r.Fields[idx].GetAppearanceNames().Select(a => a.TrimStart('/')).Where(a => a != "Off").ToList();
        // The export name is chosen in order of preference. A state equal to the value comes
        // first, then the widget's first on state, then the index digits. For example, picking by
        // index "1" on a widget whose only on state is Yes exports /Yes.
        var export = states.FirstOrDefault(a => a.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                     ?? states.FirstOrDefault()
                     ?? idx.ToString(CultureInfo.InvariantCulture);
        // /V on the group records the choice as a name.
        r.Elements.SetName(PdfAcroField.Keys.V, "/" + export);
        // Every kid's /AS is set, so only the chosen widget shows its on state and all others show
        // /Off.
        for (var i = 0; i < r.Fields.Count; i++)
            r.Fields[i].Elements.SetName(PdfAnnotation.Keys.AS, i == idx ? "/" + export : "/Off");
    }

    /// A radio field's values are widget indices ("0","1",…) or widget export names.
    private static int RadioIndex(PdfRadioButtonField r, string value)
    {
        // A number within range is taken as a widget index before any name match. For example, "1"
        // selects the second widget even if another widget's state is named 1.
        if (int.TryParse(value, out var i) && i >= 0 && i < r.Fields.Count) return i;
        // Otherwise, the first widget with a matching appearance name wins. Leading slashes and
        // letter case are ignored.
        for (var k = 0; k < r.Fields.Count; k++)
            if (r.Fields[k].GetAppearanceNames().Any(a => a.TrimStart('/').Equals(value.TrimStart('/'), StringComparison.OrdinalIgnoreCase)))
                return k;
        // Returns -1 when the value matches nothing, and FillForm reports that field as not
        // filled.
        return -1;
    }

    /// <summary>
    /// Walks up at most 16 /Parent levels and returns the first value found, resolving one indirect
    /// reference. For example, a widget with no /FT takes its parent field's /FT.
    /// </summary>
    private static PdfItem? Inherited(PdfDictionary? d, string key)
    {
        for (var depth = 0; d is not null && depth < 16; depth++, d = d.Elements.GetDictionary(PdfAcroField.Keys.Parent))
            if (d.Elements.ContainsKey(key))
                return d.Elements[key] is PdfReference r ? r.Value : d.Elements[key];
        return null;
    }

    /// <summary>Draw one widget's current state into the page with PDFsharp's own XGraphics.</summary>
    private static void DrawWidget(XGraphics gfx, PdfPage page, PdfDictionary widget)
    {
        var rect = widget.Elements.GetRectangle(PdfAnnotation.Keys.Rect);
        // A widget with an all-zero /Rect has nowhere to draw.
        if (rect.IsZero) return;

        var ft = (Inherited(widget, PdfAcroField.Keys.FT) as PdfName)?.Value;
        // Field type and flags may sit on the widget or on any ancestor field. A missing /Ff
        // counts as no flags.
        var ff = (Inherited(widget, PdfAcroField.Keys.Ff) as PdfInteger)?.Value ?? 0;

        var media = page.MediaBox;
        var x = rect.X1 - media.X1;
        // PDF rectangles have y going up, while XGraphics places the origin at the top left. With
        // a media box at 0,0, a 792 pt page and a rect top of 700, y is 92.
        var y = page.Height.Point - (rect.Y2 - media.Y1);
        var box = new XRect(x, y, rect.Width, rect.Height);

        var v = Inherited(widget, PdfAcroField.Keys.V);
        switch (ft)
        {
            case "/Tx":
            case "/Ch":
            {
                // A string value is used as is. For an array, such as a multi-select list, its
                // first string is used. Any other value counts as empty.
                var text = v switch { PdfString s => s.Value, PdfArray { Elements.Count: > 0 } a when a.Elements[0] is PdfString s => s.Value, _ => "" };
                // Choice fields show the display text of the chosen export value.
                if (ft == "/Ch" && text.Length > 0) text = DisplayOfChoice(widget, text);
                // An empty value draws nothing, so the field area is left blank once the widget is
                // removed.
                if (text.Length == 0) return;
                var size = FontSizeOf(widget, box.Height);
                var font = new XFont("Arial", size, XFontStyleEx.Regular,
                    new XPdfFontOptions(PdfFontEncoding.Unicode));
                // Multiline text starts at the top left. Single-line text is centred vertically.
                var multiline = (ff & (int)PdfAcroFieldFlags.Multiline) != 0;
                // The text is inset 2 pt horizontally and 1 pt vertically, with the box never
                // smaller than 1 pt.
                var pad = new XRect(box.X + 2, box.Y + 1, Math.Max(1, box.Width - 4), Math.Max(1, box.Height - 2));
                if (multiline)
                    gfx.DrawString(text, font, XBrushes.Black, pad, XStringFormats.TopLeft);
                else
                    gfx.DrawString(text, font, XBrushes.Black, pad, XStringFormats.CenterLeft);
                break;
            }
            case "/Btn":
            {
                // Push buttons hold no value and are not drawn.
                if ((ff & (int)PdfAcroFieldFlags.Pushbutton) != 0) return;
                var on = widget.Elements.GetName(PdfAnnotation.Keys.AS);
                // A button counts as on when /AS names any state other than /Off.
                var turned = !string.IsNullOrEmpty(on) && on != "/Off";
                // Checkboxes only: without an on /AS, a /V name still counts when the normal
                // appearance dictionary has that state. For example, /V /Yes with /AP /N
                // containing /Yes is drawn checked.
                if (!turned && v is PdfName vn && vn.Value != "/Off" && (ff & (int)PdfAcroFieldFlags.Radio) == 0)
                    turned = widget.Elements.GetDictionary(PdfAnnotation.Keys.AP)?.Elements.GetDictionary("/N")?.Elements.ContainsKey(vn.Value) ?? false;
                if (!turned) return;
                // The stroke is a ninth of the shorter side, at least 1 pt. An 18 pt box gives a 2
                // pt pen.
                var pen = new XPen(XColors.Black, Math.Max(1, Math.Min(box.Width, box.Height) / 9.0));
                if ((ff & (int)PdfAcroFieldFlags.Radio) != 0) // radio: filled dot
                {
                    // The dot is half the shorter side and centred. A 12 x 12 box gives a 6 pt
                    // dot.
                    var d = Math.Min(box.Width, box.Height) * 0.5;
                    gfx.DrawEllipse(XBrushes.Black, box.X + (box.Width - d) / 2, box.Y + (box.Height - d) / 2, d, d);
                }
                else // check: two strokes
                {
                    // The check is inset by 20% of the shorter side. It runs from the middle left
                    // down to a low point at 40% of the width, then up to the top right, in y-down
                    // space.
                    var pad = Math.Min(box.Width, box.Height) * 0.2;
                    gfx.DrawLine(pen, box.X + pad, box.Y + box.Height * 0.55, box.X + box.Width * 0.4, box.Y + box.Height - pad);
                    gfx.DrawLine(pen, box.X + box.Width * 0.4, box.Y + box.Height - pad, box.X + box.Width - pad, box.Y + pad);
                }
                break;
            }
        }
    }

    /// <summary>A choice value is drawn as its DISPLAY name, not its export value.</summary>
    private static string DisplayOfChoice(PdfDictionary widget, string exportValue)
    {
        // Only exact two-string [export, display] pairs are searched, and the export match is
        // case-sensitive. With no /Opt or no match, the export value itself is drawn.
        if (Inherited(widget, "/Opt") is not PdfArray opts) return exportValue;
        foreach (var item in opts.Elements)
            if (item is PdfArray { Elements.Count: 2 } pair && pair.Elements[0] is PdfString e
                && e.Value == exportValue && pair.Elements[1] is PdfString d)
                return d.Value;
        return exportValue;
    }

    /// <summary>Font size from the widget's /DA ("… 10 Tf …"), else auto-fit to the box.</summary>
    private static double FontSizeOf(PdfDictionary widget, double height)
    {
        // /DA, such as "/Helv 10 Tf 0 g", supplies the number before Tf, here 10. A size of 0
        // fails the s > 0 test.
        if (Inherited(widget, PdfAcroField.Keys.DA) is PdfString da)
        {
            var parts = da.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var tf = Array.IndexOf(parts, "Tf");
            if (tf >= 1 && double.TryParse(parts[tf - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0)
                return s;
        }
        // The fallback is 70% of the box height clamped to 6–14 pt. A 20 pt box gives 14, and a 12
        // pt box gives 8.4.
        return Math.Clamp(height * 0.7, 6, 14);
    }

    // ----- Pages ----------------------------------------------------------

    public static byte[] Rotate(byte[] data, string pages, int degrees, string? password = null)
    {
        // Any non-zero multiple of 90 is accepted, including negatives and values such as 450.
        if (degrees % 90 != 0 || degrees == 0)
            throw new PdfEngineException(PdfFailure.BadArgument, "Rotate by 90, 180 or 270 degrees (clockwise; use -90 for counter-clockwise).");
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        // Repeats are refused, so no page is turned twice by one call.
        foreach (var i in PageSpec.Parse(pages, doc.PageCount, allowRepeats: false))
            doc.Pages[i].Rotate = ((doc.Pages[i].Rotate + degrees) % 360 + 360) % 360;
        PdfIo.DropEncryption(doc);
        return PdfIo.Save(doc);
    }

    public static byte[] Delete(byte[] data, string pages, string? password = null)
    {
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        // Highest index first, so each removal leaves the lower indexes still to be removed
        // unshifted.
        var remove = PageSpec.Parse(pages, doc.PageCount, allowRepeats: false).OrderByDescending(i => i).ToList();
        // Because repeats are refused, the count reaches the page count only when every page was
        // named.
        if (remove.Count >= doc.PageCount)
            throw new PdfEngineException(PdfFailure.BadArgument, "That would delete every page. A PDF needs at least one page.");
        foreach (var i in remove) doc.Pages.RemoveAt(i);
        PdfIo.DropEncryption(doc);
        return PdfIo.Save(doc);
    }

    /// <summary>
    /// Keeps the wanted pages, in the order asked. A subset without repeats is
    /// cut from the source in place; a subset that names a page twice is
    /// copied out into a new document.
    /// </summary>
    public static byte[] Extract(byte[] data, string pages, string? password = null)
    {
        int pageCount;
        // A short Import-mode open only learns the page count needed to parse the spec. It is
        // disposed before the real work.
        using (var probe = PdfIo.Open(data, password, PdfDocumentOpenMode.Import)) pageCount = probe.PageCount;
        var wanted = PageSpec.Parse(pages, pageCount, allowRepeats: true);
        // A spec that names a page more than once is copied out into a new document. Otherwise the
        // pages are cut and reordered in place.
        if (wanted.Distinct().Count() != wanted.Count)
            return CopyPages(data, wanted, password); // subsets that repeat a page
        return KeepInPlace(data, wanted, password);
    }

    /// <summary>
    /// Give exactly the pages wanted, in the order asked — by listing them
    /// ("3,1,4") or by "reverse".
    /// </summary>
    public static byte[] Reorder(byte[] data, string order, string? password = null)
    {
        int pageCount;
        using (var probe = PdfIo.Open(data, password, PdfDocumentOpenMode.Import)) pageCount = probe.PageCount;
        // The word "reverse" stands for the whole document backwards. Any other text must be a
        // page spec without repeats.
        var wanted = order.Trim().Equals("reverse", StringComparison.OrdinalIgnoreCase)
            ? Enumerable.Range(0, pageCount).Reverse().ToList()
            : PageSpec.Parse(order, pageCount, allowRepeats: false);
        // Every page must appear. For example, with 4 pages, "3,1,4" selects only 3 and fails with
        // "Missing: 2". At most 8 missing pages are listed.
        if (wanted.Count != pageCount)
        {
            var missing = Enumerable.Range(0, pageCount).Except(wanted).Select(i => i + 1).Take(8);
            throw new PdfEngineException(PdfFailure.BadArgument,
                "The new order must name every page once. Missing: " + string.Join(", ", missing)
                + ". (To drop pages use delete or extract.)");
        }
        return KeepInPlace(data, wanted, password);
    }

    /// <summary>
    /// Remove the pages NOT wanted, high indices first so every lower index
    /// stays valid, then move the survivors into the wanted order slot by slot.
    /// </summary>
    private static byte[] KeepInPlace(byte[] data, List<int> wanted, string? password)
    {
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        // The page objects are captured before any removal, so wanted indexes, which refer to
        // original positions, still identify pages afterwards.
        var original = doc.Pages.Cast<PdfPage>().ToList(); // originals, in order
        var keep = wanted.ToHashSet();
        // Unwanted pages are removed from the end backwards.
        for (var i = original.Count - 1; i >= 0; i--)
            if (!keep.Contains(i)) doc.Pages.RemoveAt(i);
        // doc.Pages[j] is the j-th survivor in original order; its logical
        // page is original[...]. Put each wanted logical page at its new slot.
        var survivors = original.Where((_, i) => keep.Contains(i)).ToList();
        // Each slot j receives its wanted page in turn, and survivors is kept as a mirror of
        // doc.Pages after each move. For example, wanted [2,0,1] moves page 2 to slot 0, and the
        // mirror becomes [p2,p0,p1], so the remaining slots already match.
        for (var j = 0; j < wanted.Count; j++)
        {
            var p = original[wanted[j]];
            var at = survivors.IndexOf(p);
            if (at != j)
            {
                doc.Pages.MovePage(at, j);
                survivors.RemoveAt(at);
                survivors.Insert(j, p);
            }
        }
        PdfIo.DropEncryption(doc);
        return PdfIo.Save(doc);
    }

    /// <summary>
    /// The repeat case only: a page that appears twice in the subset has to
    /// become two physical pages, so the pages are copied into a new document.
    /// </summary>
    private static byte[] CopyPages(byte[] data, List<int> wanted, string? password)
    {
        using var src = PdfIo.Open(data, password, PdfDocumentOpenMode.Import);
        using var dst = new PdfDocument();
        // Each AddPage adds a separate page to dst, so an index listed twice yields two pages.
        foreach (var i in wanted) dst.AddPage(src.Pages[i]);
        dst.Info.Creator = "PageBench";
        // The new document is created without encryption, so no DropEncryption call precedes the
        // save.
        return PdfIo.Save(dst);
    }

    public static byte[] Merge(IReadOnlyList<MergeInput> inputs)
    {
        // An empty input list is rejected before any output is created.
        if (inputs.Count == 0)
            throw new PdfEngineException(PdfFailure.BadArgument, "Give at least one file to merge.");
        using var dst = new PdfDocument();
        dst.Options.NoCompression = false; // flate the output's content streams
        foreach (var input in inputs)
        {
            // Each input is opened with its own password and page spec. Its pages are added before
            // the source is disposed.
            using var src = PdfIo.Open(input.Data, input.Password, PdfDocumentOpenMode.Import);
            foreach (var i in PageSpec.Parse(input.Pages, src.PageCount, allowRepeats: true))
                dst.AddPage(src.Pages[i]);
            // A title is carried over only when there is a single input and the output has no
            // title yet.
            if (dst.Info.Title.Length == 0 && src.Info.Title.Length > 0 && inputs.Count == 1)
                dst.Info.Title = src.Info.Title;
        }
        dst.Info.Creator = "PageBench";
        return PdfIo.Save(dst);
    }

    public static List<SplitPart> SplitByRanges(byte[] data, string ranges, string? password = null)
    {
        int count;
        using (var probe = PdfIo.Open(data, password, PdfDocumentOpenMode.Import)) count = probe.PageCount;
        // ';' separates the parts, and each part is a full page spec with repeats allowed. Blank
        // parts are dropped, so "1-3;4-10" gives two groups.
        var groups = ranges.Split(';').Select(r => r.Trim()).Where(r => r.Length > 0)
            .Select(r => PageSpec.Parse(r, count, allowRepeats: true)).ToList();
        if (groups.Count == 0)
            throw new PdfEngineException(PdfFailure.BadArgument, "Give at least one page range, ranges separated by ';' (example: 1-3;4-10).");
        return BuildParts(data, groups, password);
    }

    public static List<SplitPart> SplitEvery(byte[] data, int pagesPerFile, string? password = null)
    {
        // The page count comes from a separate open before the groups are built. EveryN then
        // chunks it: for example, 10 pages at 4 per file give pages 1–4, 5–8 and 9–10.
        var n = PdfIo.PageCount(data, password);
        return BuildParts(data, PageSpec.EveryN(n, pagesPerFile), password);
    }

    public static List<SplitPart> SplitEachPage(byte[] data, string? password = null) => SplitEvery(data, 1, password);

    private static List<SplitPart> BuildParts(byte[] data, List<List<int>> groups, string? password)
    {
        // The source is opened once and shared by every part.
        using var src = PdfIo.Open(data, password, PdfDocumentOpenMode.Import);
        var parts = new List<SplitPart>();
        foreach (var group in groups)
        {
            using var dst = new PdfDocument();
            foreach (var i in group) dst.AddPage(src.Pages[i]);
            dst.Info.Creator = "PageBench";
            // Names use the 1-based first and last entries of the group, whatever lies between
            // them. For example, [3,4,5] gives pages-4-6, and "5,2" gives pages-5-2.
            var name = group.Count == 1 ? $"page-{group[0] + 1}" : $"pages-{group[0] + 1}-{group[^1] + 1}";
            parts.Add(new SplitPart(name, group, PdfIo.Save(dst)));
        }
        return parts;
    }

    // ----- Security -------------------------------------------------------

    public static byte[] Protect(byte[] data, ProtectOptions o, string? password = null)
    {
        // The user password is required and is checked before the file is opened.
        if (string.IsNullOrEmpty(o.UserPassword))
            throw new PdfEngineException(PdfFailure.BadArgument, "Give a password to protect the file with.");
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        var h = doc.SecurityHandler;
        // Aes128 selects the V4 AES handler. Otherwise the V5 handler is used.
        if (o.Aes128) h.SetEncryptionToV4UsingAES(true);
        else h.SetEncryptionToV5(true);
        doc.SecuritySettings.UserPassword = o.UserPassword;
        // With no owner password given, the user password serves as both.
        doc.SecuritySettings.OwnerPassword = string.IsNullOrEmpty(o.OwnerPassword) ? o.UserPassword : o.OwnerPassword;
        var s = doc.SecuritySettings;
        s.PermitPrint = o.AllowPrint;
        // Full-quality printing follows the same flag as printing.
        s.PermitFullQualityPrint = o.AllowPrint;
        s.PermitExtractContent = o.AllowCopy;
        s.PermitModifyDocument = o.AllowModify;
        s.PermitAnnotations = o.AllowAnnotate;
        s.PermitFormsFill = o.AllowFillForms;
        s.PermitAssembleDocument = o.AllowAssemble;
        // There is no DropEncryption call here, since the save must apply the new security
        // settings.
        return PdfIo.Save(doc);
    }

    public static byte[] Unprotect(byte[] data, string password)
    {
        // An empty password is refused before the file is opened.
        if (string.IsNullOrEmpty(password))
            throw new PdfEngineException(PdfFailure.PasswordRequired, "Give the password of the protected file.");
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        // Removes the encryption and resets both passwords, so the saved file opens freely.
        doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
        return PdfIo.Save(doc);
    }

    /// <summary>
    /// True when opening without a password fails for that reason — so a
    /// caller can tell "protected" from "corrupt" without parsing text.
    /// </summary>
    public static bool NeedsPassword(byte[] data)
    {
        try
        {
            // Opens without a password. Success means no password is needed.
            using var _ = PdfIo.Open(data, null, PdfDocumentOpenMode.Import);
            return false;
        }
        catch (PdfEngineException ex) when (ex.Failure == PdfFailure.PasswordRequired)
        {
            // Only PasswordRequired maps to true. Any other PdfEngineException, such as NotAPdf or
            // Damaged, propagates to the caller.
            return true;
        }
    }

    // ----- Inspection -----------------------------------------------------

    public static PdfInfo Info(byte[] data, string? password = null)
    {
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Import);
        var pages = new List<PdfPageInfo>();
        var annotations = 0;
        for (var i = 0; i < doc.PageCount; i++)
        {
            var p = doc.Pages[i];
            // Records a 1-based page number, the size in points and the rotation folded to 0–270.
            // Annotation counts are summed across all pages.
            pages.Add(new PdfPageInfo(i + 1, p.Width.Point, p.Height.Point, PdfIo.Rot(p)));
            annotations += p.Annotations?.Count ?? 0;
        }
        // A default CreationDate is reported as null instead of a fake date.
        DateTime? created = doc.Info.CreationDate == default ? null : doc.Info.CreationDate;
        var fields = 0;
        if (HasForm(doc))
            fields = AllFields(doc.AcroForm.Fields).Count();
        // The version integer is split into digits, so 17 reads as "1.7". Encrypted is true if
        // either the library or a raw /Encrypt scan says so.
        return new PdfInfo(data.Length, $"{doc.Version / 10}.{doc.Version % 10}", doc.PageCount,
            pages, doc.Info.Title, doc.Info.Author, doc.Info.Subject, doc.Info.Producer,
            created, doc.SecuritySettings.IsEncrypted || PdfIo.HasEncryptEntry(data), fields, annotations);
    }

    // ----- Watermark, page numbers, stamps, annotations -------------------

    public static byte[] Watermark(byte[] data, WatermarkOptions o, string? password = null)
    {
        if (string.IsNullOrWhiteSpace(o.Text))
            throw new PdfEngineException(PdfFailure.BadArgument, "The watermark text is empty.");
        PdfIo.EnsureFonts();
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        var color = ParseColor(o.Color);
        // Opacity is clamped to 0.02–1 and becomes the alpha byte. For example, 0.4 gives 102.
        var alpha = Math.Clamp(o.Opacity, 0.02, 1.0);

        foreach (var i in PageSpec.Parse(o.Pages, doc.PageCount, allowRepeats: false))
        {
            var page = doc.Pages[i];
            // With Behind set, Prepend draws the text under the existing page content. Otherwise
            // it is drawn on top.
            using var gfx = XGraphics.FromPdfPage(page,
                o.Behind ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append);
            // Measure and draw on the visible page.
            var (w, h) = PdfIo.UseVisualSpace(gfx, page);
            // A positive FontSize is used as given. Otherwise the size is fitted to the page.
            var size = o.FontSize > 0 ? o.FontSize : FitWatermarkSize(gfx, o.Text, w, h, o.AngleDegrees);
            var font = new XFont("Arial", size, XFontStyleEx.Bold,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            var brush = new XSolidBrush(XColor.FromArgb((int)Math.Round(alpha * 255), color.r, color.g, color.b));

            gfx.TranslateTransform(w / 2, h / 2);
            // The angle is negated, so positive angles tilt the text counter-clockwise on the
            // y-down page. The text is then centred in a rectangle twice the page size around the
            // page centre.
            gfx.RotateTransform(-o.AngleDegrees);
            gfx.DrawString(o.Text, font, brush,
                new XRect(-w, -h, 2 * w, 2 * h), XStringFormats.Center);
        }
        PdfIo.DropEncryption(doc);
        return PdfIo.Save(doc);
    }

    private static double FitWatermarkSize(XGraphics gfx, string text, double w, double h, double angle)
    {
        // Fit the diagonal: the traversable width at this angle.
        var a = Math.Abs(angle) * Math.PI / 180;
        // The span along the angle is capped at the diagonal and takes 80% of it. For A4 (595 x
        // 842) at 45°, that is about 1016, capped to about 1031, giving roughly 813.
        var span = Math.Abs(Math.Cos(a)) * w + Math.Abs(Math.Sin(a)) * h;
        span = Math.Min(span, Math.Sqrt(w * w + h * h)) * 0.80;
        var probe = new XFont("Arial", 100, XFontStyleEx.Bold, new XPdfFontOptions(PdfFontEncoding.Unicode));
        // Width scales linearly with size, so the text is measured once at 100 pt. A 400 pt width
        // gives 100 * 813 / 400 ≈ 203, which is clamped to 160.
        var width = Math.Max(1, gfx.MeasureString(text, probe).Width);
        return Math.Clamp(100 * span / width, 12.0, 160.0);
    }

    public static byte[] AddPageNumbers(byte[] data, PageNumberOptions o, string? password = null)
    {
        PdfIo.EnsureFonts();
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        // The font size is clamped to 5–48 pt.
        var font = new XFont("Arial", Math.Clamp(o.FontSize, 5, 48), XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode));
        var total = doc.PageCount;
        var wanted = PageSpec.Parse(o.Pages, total, allowRepeats: false);
        var n = 0;
        foreach (var i in wanted)
        {
            var page = doc.Pages[i];
            // {n} runs from StartAt over the selected pages, and {total} is the last such number.
            // {page} is the real 1-based page, and {pages} the document's count. For example,
            // pages "3-5" with StartAt 1 and "{n}/{total}" put "1/3" on page 3.
            var text = o.Format
                .Replace("{n}", (o.StartAt + n).ToString(CultureInfo.InvariantCulture))
                .Replace("{total}", (o.StartAt + wanted.Count - 1).ToString(CultureInfo.InvariantCulture))
                .Replace("{page}", (i + 1).ToString(CultureInfo.InvariantCulture))
                .Replace("{pages}", total.ToString(CultureInfo.InvariantCulture));
            n++;
            using var gfx = XGraphics.FromPdfPage(page);
            var (w, h) = PdfIo.UseVisualSpace(gfx, page);
            var size = gfx.MeasureString(text, font);
            // Corner-anchored placement on the visible page; the text is drawn
            // at its baseline.
            var x = o.Position switch
            {
                Corner.BottomLeft or Corner.TopLeft => o.Margin,
                Corner.BottomRight or Corner.TopRight => w - o.Margin - size.Width,
                _ => (w - size.Width) / 2
            };
            // Top positions put the baseline at the margin plus 80% of the text height, so the
            // glyphs sit below the margin. For example, a margin of 20 and a height of 12 give a
            // baseline at 29.6.
            var y = o.Position is Corner.TopCenter or Corner.TopLeft or Corner.TopRight
                ? o.Margin + size.Height * 0.8
                : h - o.Margin;
            gfx.DrawString(text, font, XBrushes.Black, new XPoint(x, y), XStringFormats.BaseLineLeft);
        }
        PdfIo.DropEncryption(doc);
        return PdfIo.Save(doc);
    }

    public static byte[] StampImage(byte[] data, byte[] image, StampImageOptions o, string? password = null)
    {
        if (image.Length == 0)
            throw new PdfEngineException(PdfFailure.BadArgument, "The image file is empty.");
        if (o.Width < 4)
            throw new PdfEngineException(PdfFailure.BadArgument, "The stamp width is too small.");
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        XImage img;
        // Any decode failure, other than running out of memory, becomes BadArgument with a hint to
        // use PNG or JPEG.
        try { img = XImage.FromStream(new MemoryStream(image)); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new PdfEngineException(PdfFailure.BadArgument, "The image could not be read. Use a PNG or JPEG file.", ex);
        }
        using (img)
        {
            // The height keeps the image's aspect ratio. A width of 100 on a 400 x 200 pixel image
            // gives 50.
            var height = o.Width * img.PixelHeight / Math.Max(1, img.PixelWidth);
            foreach (var i in PageSpec.Parse(o.Pages, doc.PageCount, allowRepeats: false))
            {
                var page = doc.Pages[i];
                using var gfx = XGraphics.FromPdfPage(page);
                // Stamp on the VISIBLE page: anchors and a raw --x/--y are
                // viewer coordinates, the way the human reads the page.
                var (w, h) = PdfIo.UseVisualSpace(gfx, page);
                // An explicit X or Y replaces the anchor position on that axis only.
                var x = o.X ?? (o.Anchor switch
                {
                    Corner.BottomLeft or Corner.TopLeft => o.Margin,
                    Corner.BottomRight or Corner.TopRight => w - o.Margin - o.Width,
                    _ => (w - o.Width) / 2
                });
                // Top anchors place the image's top at the margin. Bottom anchors lift the image
                // so its bottom sits at the margin.
                var y = o.Y ?? (o.Anchor is Corner.TopCenter or Corner.TopLeft or Corner.TopRight
                    ? o.Margin : h - o.Margin - height);
                gfx.DrawImage(img, x, y, o.Width, height);
            }
        }
        PdfIo.DropEncryption(doc);
        return PdfIo.Save(doc);
    }

    public static byte[] Annotate(byte[] data, IReadOnlyList<AnnotationSpec> specs, string? password = null)
    {
        if (specs.Count == 0)
            throw new PdfEngineException(PdfFailure.BadArgument, "Nothing to annotate.");
        using var doc = PdfIo.Open(data, password, PdfDocumentOpenMode.Modify);
        // Positions are given on the visible page and converted to PDF space.
        foreach (var spec in specs)
        {
            // Pages are checked per spec, 1-based. One bad spec throws before anything is saved.
            if (spec.Page < 1 || spec.Page > doc.PageCount)
                throw new PdfEngineException(PdfFailure.BadArgument, $"Page {spec.Page} does not exist: the document has {doc.PageCount} pages.");
            var page = doc.Pages[spec.Page - 1];
            var c = ParseColor(spec.Color);
            if (spec.Kind == AnnotationKind.Note)
            {
                var (nx, ny) = PdfIo.VisualToPdf(page, spec.X, spec.Y);
                var note = new PdfTextAnnotation(doc)
                {
                    Contents = spec.Text,
                    Icon = PdfTextAnnotationIcon.Note,
                    Rectangle = new PdfRectangle(new XRect(nx, ny - 20, 20, 20)),
                    Color = XColors.Yellow
                };
                if (spec.Author.Length > 0) note.Title = spec.Author;
                page.Annotations.Add(note);
            }
            else
            {
                if (spec.Width < 1 || spec.Height < 1)
                    throw new PdfEngineException(PdfFailure.BadArgument, "A highlight needs a width and a height.");
                var (ax, ay) = PdfIo.VisualToPdf(page, spec.X, spec.Y);
                var (bx, by) = PdfIo.VisualToPdf(page, spec.X + spec.Width, spec.Y + spec.Height);
                // Both corners are converted and then ordered, so a rotated page that flips an
                // axis still gives a proper rectangle.
                var x0 = Math.Min(ax, bx); var x1 = Math.Max(ax, bx);
                var y0 = Math.Min(ay, by); var y1 = Math.Max(ay, by);
                var h = new HighlightAnnotation(doc);
                h.Elements.SetName("/Subtype", "/Highlight");
                h.Elements.SetRectangle(PdfAnnotation.Keys.Rect, new PdfRectangle(new XPoint(x0, y0), new XPoint(x1, y1)));
                // The quad runs top-left, top-right, bottom-left, bottom-right in PDF space,
                // matching the rectangle.
                h.Elements["/QuadPoints"] = Numbers(doc, x0, y1, x1, y1, x0, y0, x1, y0);
                // The color is written as RGB components from 0 to 1.
                h.Elements["/C"] = Numbers(doc, c.r / 255.0, c.g / 255.0, c.b / 255.0);
                // The Print flag makes the highlight appear in print as well as on screen.
                h.Elements.SetInteger(PdfAnnotation.Keys.F, (int)PdfAnnotationFlags.Print);
                if (spec.Text.Length > 0) h.Elements.SetString(PdfAnnotation.Keys.Contents, spec.Text);
                page.Annotations.Add(h);
            }
        }
        PdfIo.DropEncryption(doc);
        return PdfIo.Save(doc);
    }

    private static PdfArray Numbers(PdfDocument doc, params double[] values)
    {
        var a = new PdfArray(doc);
        foreach (var v in values) a.Elements.Add(new PdfReal(v));
        return a;
    }

    /// <summary>'#RRGGBB' or 'RRGGBB'. Throws on anything else.</summary>
    internal static (int r, int g, int b) ParseColor(string hex)
    {
        // A leading '#' and surrounding spaces are removed, and exactly six hex digits must
        // remain.
        hex = hex.Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            throw new PdfEngineException(PdfFailure.BadArgument, $"'{hex}' is not a color. Use six hex digits like FF0000.");
        // The bytes are split from the packed value. For example, FF8000 gives (255, 128, 0).
        return ((v >> 16) & 0xff, (v >> 8) & 0xff, v & 0xff);
    }
}
