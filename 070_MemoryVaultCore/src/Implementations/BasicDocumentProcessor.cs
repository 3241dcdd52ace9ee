/*
 * Turns an uploaded file into searchable text, page splits and metadata, choosing an extractor
 * from the lowercased file extension. ProcessAsync routes each case to an extractor that fills a
 * shared case-insensitive metadata dictionary, and every result then passes through WithFileName,
 * which prefixes the file name and adds a fileKind entry. Images and scanned PDF pages go through
 * Tesseract OCR behind a static lock, audio goes to the injected speech provider, and Office files
 * are read as zip XML or through ExcelDataReader. The legacy code-page encodings are registered
 * once per process, before the first spreadsheet is read. An unknown extension still yields a
 * result whose text is only the file name.
 */
using System.Data;
using System.IO.Compression;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;
using UglyToad.PdfPig;

namespace MemoryVault.Core.Implementations;

public sealed class BasicDocumentProcessor : IDocumentProcessor
{
    /// <summary>
    /// Shared by all instances: every OCR call, from images and from PDF pages, runs under this
    /// lock in OcrFileDetailed, so only one recognition runs at a time in the process.
    /// </summary>
    private static readonly object TessLock = new();
    /// <summary>
    /// Guards the one-time code-page registration together with _excelEncodingReady.
    /// </summary>
    private static readonly object ExcelInitLock = new();
    private readonly IMemoryVaultLogger _logger;
    private readonly string _ocrLanguages;
    /// <summary>
    /// Zero or a negative value turns the per-document cap on OCR'd PDF pages off.
    /// </summary>
    private readonly int _maxPdfOcrPages;
    /// <summary>
    /// Zero or a negative value turns the per-page cap on OCR'd PDF images off.
    /// </summary>
    private readonly int _maxPdfOcrImagesPerPage;
    private readonly ISpeechToTextProvider _speech;
    /// <summary>
    /// Set to true only inside ExcelInitLock, after the encoding provider has been registered.
    /// </summary>
    private static bool _excelEncodingReady;

    /// <summary>
    /// These sets are read only by CanProcess. The switch in ProcessAsync lists its extensions
    /// separately, so a new extension has to be added in both places.
    /// </summary>
    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".json", ".xml", ".html", ".htm", ".log", ".rtf"
    };

    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".webp", ".gif", ".heic", ".heif"
    };

    private static readonly HashSet<string> AudioExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".m4a", ".ogg", ".flac", ".wma", ".aac"
    };

    private static readonly HashSet<string> SpreadsheetExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv", ".xls", ".xlsx", ".xlsm"
    };

    private static readonly HashSet<string> PresentationExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pptx", ".pptm"
    };

    /// <summary>
    /// A null speech provider is replaced by the null-object instance, so _speech is never null and
    /// audio files still produce a result.
    /// </summary>
    public BasicDocumentProcessor(
        IMemoryVaultLogger logger,
        string ocrLanguages = "eng",
        int maxPdfOcrPages = 40,
        int maxPdfOcrImagesPerPage = 3,
        ISpeechToTextProvider? speech = null)
    {
        _logger = logger;
        _ocrLanguages = ocrLanguages;
        _maxPdfOcrPages = maxPdfOcrPages;
        _maxPdfOcrImagesPerPage = maxPdfOcrImagesPerPage;
        _speech = speech ?? NullSpeechToTextProvider.Instance;
    }

    /// <summary>
    /// Matching ignores case. A name with no extension gives an empty string, which no set
    /// contains, so the method returns false.
    /// </summary>
    public bool CanProcess(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        return TextExt.Contains(ext)
            || ImageExt.Contains(ext)
            || AudioExt.Contains(ext)
            || SpreadsheetExt.Contains(ext)
            || PresentationExt.Contains(ext)
            || ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".docx", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".eml", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".msg", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<DocumentExtraction> ProcessAsync(Stream content, string fileName, CancellationToken cancellationToken = default)
    {
        // Lowercasing lets the switch match lowercase literals. The metadata dictionary is handed
        // to the chosen extractor, which adds its own keys to it.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["fileName"] = Path.GetFileName(fileName),
            ["extension"] = ext
        };

        switch (ext)
        {
            case ".txt" or ".md" or ".json" or ".xml" or ".html" or ".htm" or ".log" or ".rtf":
                // leaveOpen keeps the caller's stream open. A byte-order mark overrides UTF-8.
                // HTML, XML and RTF are returned raw, with their markup kept.
                using (var reader = new StreamReader(content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true))
                {
                    var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                    return WithFileName(new DocumentExtraction
                    {
                        Text = text,
                        Title = Path.GetFileNameWithoutExtension(fileName),
                        Metadata = metadata
                    }, fileName);
                }

            case ".pdf":
                return WithFileName(ExtractPdf(content, fileName, metadata), fileName);

            // Only the main body part is read, so text held in other parts of the package is not
            // extracted.
            case ".docx":
                return WithFileName(ExtractOpenXml(content, fileName, metadata, "word/document.xml"), fileName);

            case ".xls" or ".csv" or ".xlsx" or ".xlsm":
                return WithFileName(ExtractSpreadsheet(content, fileName, metadata, ext), fileName);

            case ".pptx" or ".pptm":
                return WithFileName(ExtractPptx(content, fileName, metadata), fileName);

            // .eml goes to the dedicated extractor. .msg is read as UTF-8 text whatever its real
            // encoding, and documentKind marks the result as best effort.
            case ".eml" or ".msg":
                if (ext == ".eml")
                    return WithFileName(EmlDocumentExtractor.Extract(content, fileName, metadata), fileName);
                using (var reader = new StreamReader(content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true))
                {
                    var raw = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                    metadata["documentKind"] = "email-msg-best-effort";
                    return WithFileName(new DocumentExtraction
                    {
                        Text = raw,
                        Title = Path.GetFileNameWithoutExtension(fileName),
                        Metadata = metadata
                    }, fileName);
                }

            // Audio is handed to the speech provider. Its status is recorded in
            // metadata["transcription"].
            case ".mp3" or ".m4a" or ".wav" or ".wma" or ".ogg" or ".aac" or ".flac":
                var voiceDoc = await ExtractAudioAsync(content, fileName, metadata, cancellationToken).ConfigureAwait(false);
                return WithFileName(voiceDoc, fileName);

            case ".tif" or ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg" or ".tiff" or ".webp" or ".heic" or ".heif":
                var imageDoc = await ExtractImageAsync(content, fileName, metadata, cancellationToken).ConfigureAwait(false);
                // The photo flag makes WithFileName use the "[photo]" prefix instead of "[file]".
                return WithFileName(imageDoc, fileName, photo: true);

            // Reached only for extensions that CanProcess rejects, because every extension in the
            // sets has a case above.
            default:
                _logger.Warn($"No text extractor for '{ext}'. File will be stored and searched by file name.");
                return WithFileName(new DocumentExtraction
                {
                    Text = string.Empty,
                    Title = Path.GetFileNameWithoutExtension(fileName),
                    Metadata = metadata
                }, fileName);
        }
    }

    /// <summary>
    /// Has three outcomes, recorded as transcription = "unavailable", "empty" or "ok". Only "ok"
    /// returns text and a single page.
    /// </summary>
    private async Task<DocumentExtraction> ExtractAudioAsync(
        Stream content,
        string fileName,
        Dictionary<string, string> metadata,
        CancellationToken cancellationToken)
    {
        metadata["documentKind"] = "voiceNote";

        // With no provider the file is still indexed, but by file name only.
        if (!_speech.IsAvailable)
        {
            metadata["transcription"] = "unavailable";
            _logger.Warn(
                $"No ISpeechToTextProvider configured — audio '{fileName}' stored without transcript. " +
                "Plug Whisper.cpp / faster-whisper for on-prem STT.");
            return new DocumentExtraction
            {
                Text = string.Empty,
                Title = Path.GetFileNameWithoutExtension(fileName),
                Metadata = metadata
            };
        }

        var result = await _speech.TranscribeAsync(content, fileName, cancellationToken).ConfigureAwait(false);
        // A null result and a blank transcript are treated alike.
        if (result is null || string.IsNullOrWhiteSpace(result.Text))
        {
            metadata["transcription"] = "empty";
            return new DocumentExtraction
            {
                Text = string.Empty,
                Title = Path.GetFileNameWithoutExtension(fileName),
                Metadata = metadata
            };
        }

        metadata["transcription"] = "ok";
        if (!string.IsNullOrWhiteSpace(result.Language))
            metadata["speechLanguage"] = result.Language;

        // The trimmed transcript is both the full text and page 1.
        return new DocumentExtraction
        {
            Text = result.Text.Trim(),
            Title = Path.GetFileNameWithoutExtension(fileName),
            Metadata = metadata,
            Pages = [new DocumentPage { Number = 1, Text = result.Text.Trim() }]
        };
    }

    /// <summary>
    /// Each worksheet becomes one page headed "## name", and the full text joins the sheets with
    /// "---" separators. If ExcelDataReader throws, .xlsx/.xlsm fall back to raw zip XML, .csv
    /// falls back to plain text, and .xls returns empty text.
    /// </summary>
    private DocumentExtraction ExtractSpreadsheet(
        Stream content,
        string fileName,
        Dictionary<string, string> metadata,
        string ext)
    {
        // Must run before any reader is created, because ExcelDataReader needs the code-page
        // encodings to decode legacy .xls and CSV bytes.
        EnsureExcelEncodings();

        metadata["documentKind"] = "spreadsheet";
        metadata["extractor"] = "exceldatareader";

        // Declared outside the try so that the catch can reuse bytes already drained from a
        // non-seekable stream.
        MemoryStream? buffered = null;
        try
        {
            // Spreadsheet readers need a seekable stream (API uploads are often non-seekable).
            Stream readStream = content;
            if (!content.CanSeek)
            {
                buffered = new MemoryStream();
                content.CopyTo(buffered);
                buffered.Position = 0;
                readStream = buffered;
            }
            else if (content.Position != 0)
            {
                content.Position = 0;
            }

            // A using declaration over a possibly null stream is allowed; it disposes the buffer
            // when the try block exits.
            using var _ = buffered;
            using var reader = CreateExcelReader(readStream, ext);

            var pages = new List<DocumentPage>();
            var sb = new StringBuilder();
            var sheetIndex = 0;

            // do/while because the reader starts on the first sheet, and NextResult advances to
            // the next one until none is left.
            do
            {
                sheetIndex++;
                // Sheet numbers start at 1, so an unnamed third sheet is labelled "Sheet3".
                var sheetName = string.IsNullOrWhiteSpace(reader.Name) ? $"Sheet{sheetIndex}" : reader.Name;
                var pageBuilder = new StringBuilder();
                var rows = 0;
                while (reader.Read())
                {
                    // Counts every row read, including blank rows that are dropped below. For
                    // example, 5 rows of which 2 are blank give sheetNRows = 5 but only 3 text
                    // lines.
                    rows++;
                    var cells = new List<string>(reader.FieldCount);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // Null cells become empty strings, so the tab-joined line keeps each value
                        // under its column position.
                        if (reader.IsDBNull(i))
                        {
                            cells.Add(string.Empty);
                            continue;
                        }

                        var value = reader.GetValue(i);
                        cells.Add(value?.ToString()?.Trim() ?? string.Empty);
                    }

                    // Rows whose cells are all blank add no line to the text.
                    if (cells.All(string.IsNullOrWhiteSpace))
                        continue;

                    pageBuilder.AppendLine(string.Join("\t", cells));
                }

                var sheetText = pageBuilder.ToString().Trim();
                // A sheet with no data rows still gets a page holding only its heading.
                pages.Add(new DocumentPage { Number = sheetIndex, Text = $"## {sheetName}\n{sheetText}".Trim() });
                if (sb.Length > 0)
                    sb.AppendLine().AppendLine("---").AppendLine();
                sb.AppendLine($"## {sheetName}");
                if (sheetText.Length > 0)
                    sb.AppendLine(sheetText);
                metadata[$"sheet{sheetIndex}Rows"] = rows.ToString();
            }
            while (reader.NextResult());

            // Sheets double as pages, so both counts hold the same number.
            metadata["sheetCount"] = sheetIndex.ToString();
            metadata["pageCount"] = sheetIndex.ToString();

            return new DocumentExtraction
            {
                Title = Path.GetFileNameWithoutExtension(fileName),
                Text = sb.ToString().Trim(),
                Metadata = metadata,
                Pages = pages
            };
        }
        catch (Exception ex)
        {
            // The error is recorded in metadata before a fallback is tried, so a successful
            // fallback still shows that the reader failed.
            metadata["extractor"] = "exceldatareader-failed";
            metadata["extractorError"] = ex.Message;
            _logger.Warn($"Spreadsheet extract failed for '{fileName}': {ex.Message}. Falling back when possible.");

            // For a non-seekable upload the bytes were already drained into the buffer, so the
            // fallback reads a copy of the buffered bytes instead of the original stream.
            using var fallback = buffered is null ? null : new MemoryStream(buffered.ToArray());
            // Without a buffer, the original seekable stream is used again, which is why it is
            // rewound below.
            var source = fallback ?? content;
            // The workbook is reread as a zip archive, without any cell or row structure.
            if (ext is ".xlsx" or ".xlsm")
            {
                if (source.CanSeek) source.Position = 0;
                return ExtractXlsxAllSheets(source, fileName, metadata);
            }

            if (ext == ".csv")
            {
                if (source.CanSeek) source.Position = 0;
                // With no encoding given, the reader decodes UTF-8 unless it finds a byte-order
                // mark.
                using var reader = new StreamReader(source, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
                var raw = reader.ReadToEnd();
                metadata["extractor"] = "csv-plaintext-fallback";
                return new DocumentExtraction
                {
                    Title = Path.GetFileNameWithoutExtension(fileName),
                    Text = raw,
                    Metadata = metadata
                };
            }

            // Other formats, in practice .xls, have no fallback and return empty text, with the
            // error kept in metadata.
            return new DocumentExtraction
            {
                Title = Path.GetFileNameWithoutExtension(fileName),
                Text = string.Empty,
                Metadata = metadata
            };
        }
    }

    /// <summary>
    /// .csv needs the dedicated CSV reader, while CreateReader detects the binary or OpenXML
    /// workbook format from the stream itself.
    /// </summary>
    private static IExcelDataReader CreateExcelReader(Stream input, string ext) =>
        ext.Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? ExcelReaderFactory.CreateCsvReader(input)
            : ExcelReaderFactory.CreateReader(input);

    /// <summary>
    /// Reads the presentation as a zip archive. Each slide's XML is stripped to plain text and
    /// becomes one page, and the full text joins them under "## Slide N" headings. Any exception
    /// returns empty text with the error kept in metadata.
    /// </summary>
    private DocumentExtraction ExtractPptx(Stream content, string fileName, Dictionary<string, string> metadata)
    {
        metadata["documentKind"] = "presentation";
        metadata["extractor"] = "openxml-pptx";

        try
        {
            // leaveOpen leaves the caller's stream open after the archive is disposed.
            using var zip = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
            // Slide entries are sorted by the number in their file name, so slide2.xml comes
            // before slide10.xml. "Slide N" numbers follow that sorted order.
            var slides = zip.Entries
                .Where(e =>
                    e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                    && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                    && !e.FullName.Contains("_rels", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => PartOrder(e.FullName))
                .ThenBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var pages = new List<DocumentPage>();
            var sb = new StringBuilder();
            var idx = 0;
            foreach (var entry in slides)
            {
                idx++;
                using var s = entry.Open();
                using var reader = new StreamReader(s, Encoding.UTF8);
                var raw = reader.ReadToEnd();
                var text = StripXml(raw);
                // Page text has no heading. For example, page 2 is just the slide's words, while
                // the full text has "## Slide 2" before them.
                pages.Add(new DocumentPage { Number = idx, Text = text });
                if (sb.Length > 0)
                    sb.AppendLine().AppendLine("---").AppendLine();
                sb.AppendLine($"## Slide {idx}");
                if (!string.IsNullOrWhiteSpace(text))
                    sb.AppendLine(text);
            }

            // Slides double as pages for counting.
            metadata["slideCount"] = idx.ToString();
            metadata["pageCount"] = idx.ToString();

            return new DocumentExtraction
            {
                Title = Path.GetFileNameWithoutExtension(fileName),
                Text = sb.ToString().Trim(),
                Metadata = metadata,
                Pages = pages
            };
        }
        catch (Exception ex)
        {
            metadata["extractor"] = "openxml-pptx-failed";
            metadata["extractorError"] = ex.Message;
            _logger.Warn($"PowerPoint extract failed for '{fileName}': {ex.Message}");
            return new DocumentExtraction
            {
                Title = Path.GetFileNameWithoutExtension(fileName),
                Text = string.Empty,
                Metadata = metadata
            };
        }
    }

    /// <summary>The number after the five-letter "slide" or "sheet" prefix of a part name.</summary>
    private static int PartOrder(string fullName)
    {
        // The file name drops its folder and extension, and the digits after the first five
        // characters are parsed. "slide12" gives 12. A bare "slide" or a non-numeric suffix gives
        // int.MaxValue, and NumberStyles.None makes signs or spaces fail too, so such parts sort
        // last and are then ordered by name.
        var name = Path.GetFileNameWithoutExtension(fullName);
        var digits = name.Length > 5 ? name[5..] : string.Empty;
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : int.MaxValue;
    }

    /// <summary>
    /// Zip-level fallback for workbooks. String cells in sheet XML hold indices into the
    /// shared-strings part, so that part is stripped and placed in front of each sheet's stripped
    /// XML to recover the words.
    /// </summary>
    private DocumentExtraction ExtractXlsxAllSheets(Stream content, string fileName, Dictionary<string, string> metadata)
    {
        using var zip = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
        // Returns an empty string when the workbook has no shared-strings part.
        var shared = ReadZipEntryText(zip, "xl/sharedStrings.xml");
        // Worksheet entries are sorted by the number in their file name too, so sheet2 comes
        // before sheet10.
        var sheetEntries = zip.Entries
            .Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                     && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => PartOrder(e.FullName))
            .ThenBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var pages = new List<DocumentPage>();
        var sb = new StringBuilder();
        var idx = 0;
        foreach (var entry in sheetEntries)
        {
            idx++;
            using var s = entry.Open();
            using var reader = new StreamReader(s, Encoding.UTF8);
            var sheetXml = reader.ReadToEnd();
            // Every page repeats the whole shared-strings text. With 3 sheets, the full text
            // contains it 3 times.
            var text = StripXml(shared) + "\n" + StripXml(sheetXml);
            pages.Add(new DocumentPage { Number = idx, Text = text });
            if (sb.Length > 0)
                sb.AppendLine().AppendLine("---").AppendLine();
            sb.Append(text);
        }

        // If no worksheet parts are found, only the shared strings are returned and pageCount is
        // not set.
        if (pages.Count == 0)
        {
            metadata["sheetCount"] = "0";
            return new DocumentExtraction
            {
                Title = Path.GetFileNameWithoutExtension(fileName),
                Text = StripXml(shared),
                Metadata = metadata
            };
        }

        metadata["sheetCount"] = pages.Count.ToString();
        metadata["pageCount"] = pages.Count.ToString();

        return new DocumentExtraction
        {
            Title = Path.GetFileNameWithoutExtension(fileName),
            Text = sb.ToString().Trim(),
            Metadata = metadata,
            Pages = pages
        };
    }

    /// <summary>
    /// Returns an empty string when the entry is missing, instead of throwing.
    /// </summary>
    private static string ReadZipEntryText(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        if (entry is null) return string.Empty;
        using var s = entry.Open();
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Uses the page's text layer where it has one, and OCRs a page's images when its text is under
    /// 20 characters, up to _maxPdfOcrPages pages. There is no catch here, so a PDF that PdfPig
    /// cannot open throws out of ProcessAsync.
    /// </summary>
    private DocumentExtraction ExtractPdf(Stream content, string fileName, Dictionary<string, string> metadata)
    {
        using var document = PdfDocument.Open(content);
        var pages = new List<DocumentPage>();
        var ocrPages = 0;
        var skippedOcrPages = 0;

        foreach (var page in document.GetPages())
        {
            var text = page.Text?.Trim() ?? string.Empty;

            // Scanned PDFs yield (almost) no text — OCR the embedded images instead of
            // indexing an empty page. Capped for performance.
            var needsOcr = text.Length < 20;
            // The cap counts OCR attempts, not successes. With the cap at 40 and 50 scanned pages,
            // 40 are OCR'd and 10 are counted as skipped.
            var ocrAllowed = _maxPdfOcrPages <= 0 || ocrPages < _maxPdfOcrPages;
            if (needsOcr && ocrAllowed)
            {
                ocrPages++;
                var ocrText = OcrPdfPageImages(page, fileName);
                // OCR output replaces the short text only when it is not blank; otherwise the
                // original few characters are kept.
                if (!string.IsNullOrWhiteSpace(ocrText))
                    text = ocrText;
            }
            else if (needsOcr && !ocrAllowed)
            {
                skippedOcrPages++;
            }

            pages.Add(new DocumentPage
            {
                Number = page.Number,
                Text = text
            });
        }

        metadata["pageCount"] = pages.Count.ToString();
        if (ocrPages > 0)
        {
            metadata["pdfOcrPages"] = ocrPages.ToString();
            metadata["ocr"] = "tesseract-pdf-images";
        }

        if (skippedOcrPages > 0)
        {
            metadata["pdfOcrSkippedPages"] = skippedOcrPages.ToString();
            _logger.Warn($"PDF OCR cap reached for '{fileName}': skipped {skippedOcrPages} scanned page(s) (maxPdfOcrPages={_maxPdfOcrPages}).");
        }

        // Pages are joined with single newlines, so an empty page leaves an empty line in the
        // text.
        return new DocumentExtraction
        {
            Text = string.Join("\n", pages.Select(p => p.Text)),
            Title = Path.GetFileNameWithoutExtension(fileName),
            Metadata = metadata,
            Pages = pages
        };
    }

    /// <summary>
    /// Renders each embedded image on a (presumably scanned) PDF page and runs OCR on it.
    /// Returns the concatenated OCR text of the page or empty string when nothing is there.
    /// </summary>
    private string OcrPdfPageImages(UglyToad.PdfPig.Content.Page page, string fileName)
    {
        // Returns empty text for the page when no tessdata folder is found, which leaves the
        // page's original text in place.
        var tessData = FindTessData();
        if (tessData is null)
            return string.Empty;

        IEnumerable<UglyToad.PdfPig.Content.IPdfImage> images;
        try
        {
            images = page.GetImages();
        }
        catch (Exception ex)
        {
            _logger.Debug($"PDF page {page.Number} image enumeration failed for '{fileName}': {ex.Message}");
            return string.Empty;
        }

        var sb = new StringBuilder();
        // Resolved again for each page, which lists the tessdata folder each time.
        var ocrLang = ResolveOcrLanguages(tessData);
        var ocrImagesOnPage = 0;
        foreach (var image in images)
        {
            // Only images whose OCR call returned count toward the cap; images that cannot be
            // rendered and OCR calls that throw do not use it up.
            if (_maxPdfOcrImagesPerPage > 0 && ocrImagesOnPage >= _maxPdfOcrImagesPerPage)
                break;

            var bytes = TryGetRenderableImageBytes(image);
            if (bytes is null) continue;
            // The extension comes from the image bytes and defaults to ".png".
            var ext = GuessImageExtension(bytes) ?? ".png";
            // A new GUID per image keeps parallel callers from clashing on temp file names.
            var tempPath = Path.Combine(Path.GetTempPath(), $"mv-pdfocr-{Guid.NewGuid():N}{ext}");
            try
            {
                File.WriteAllBytes(tempPath, bytes);
                var ocrText = OcrFile(tempPath, tessData, ocrLang);
                ocrImagesOnPage++;
                if (!string.IsNullOrWhiteSpace(ocrText))
                    sb.AppendLine(ocrText);
            }
            catch (Exception ex)
            {
                _logger.Debug($"OCR skipped for an image on PDF page {page.Number} of '{fileName}': {ex.Message}");
            }
            finally
            {
                // Deleted in finally, so the temp image is removed even when OCR throws.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Returns the image as PNG bytes when PdfPig can render it, otherwise null.
    /// </summary>
    private static byte[]? TryGetRenderableImageBytes(UglyToad.PdfPig.Content.IPdfImage image)
    {
        // Output of 32 bytes or less is treated as unusable and gives null.
        try
        {
            if (image.TryGetPng(out var png) && png is not null && png.Length > 32)
                return png;
        }
        catch
        {
            // Some image encodings are not supported by PdfPig rasterizer
        }

        return null;
    }

    /// <summary>
    /// Compares the leading bytes with fixed signatures, checking the length first so short arrays
    /// never index past their end. Returns null when nothing matches.
    /// </summary>
    private static string? GuessImageExtension(byte[] bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8) return ".jpg";
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50) return ".png";
        if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D) return ".bmp";
        if (bytes.Length >= 4 && ((bytes[0] == 0x49 && bytes[1] == 0x49) || (bytes[0] == 0x4D && bytes[1] == 0x4D))) return ".tif";
        return null;
    }

    /// <summary>
    /// Keeps only the text and discards the pipeline and confidence details.
    /// </summary>
    private string OcrFile(string imagePath, string tessData, string langs) =>
        OcrFileDetailed(imagePath, tessData, langs).Text;

    private OcrImagePipeline.Result OcrFileDetailed(string imagePath, string tessData, string langs)
    {
        // A long recognition blocks every other OCR caller in the process until it ends.
        lock (TessLock)
        {
            return OcrImagePipeline.Recognize(imagePath, tessData, langs, _logger);
        }
    }

    private async Task<DocumentExtraction> ExtractImageAsync(
        Stream content,
        string fileName,
        Dictionary<string, string> metadata,
        CancellationToken cancellationToken)
    {
        // Use Tesseract to extract text from the image.
        var tessData = FindTessData();
        // Needs eng.traineddata even when other languages are configured, because FindTessData
        // looks for that file.
        if (tessData is null)
        {
            metadata["ocr"] = "tessdata-missing";
            _logger.Warn("OCR skipped: tessdata/eng.traineddata was not found next to the app.");
            return new DocumentExtraction
            {
                Text = string.Empty,
                Title = Path.GetFileNameWithoutExtension(fileName),
                Metadata = metadata
            };
        }

        // The temp file keeps the upload's extension, which lets the OCR pipeline see the image
        // type from the name.
        var tempFile = Path.Combine(Path.GetTempPath(), $"mv-ocr-{Guid.NewGuid():N}{Path.GetExtension(fileName)}");
        try
        {
            // The using block closes the file before OCR opens it.
            await using (var file = File.Create(tempFile))
            {
                await content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }

            var ocrLang = ResolveOcrLanguages(tessData);
            metadata["ocrLanguages"] = ocrLang;

            var ocr = OcrFileDetailed(tempFile, tessData, ocrLang);
            var text = ocr.Text;
            metadata["ocr"] = "tesseract";
            metadata["ocrPipeline"] = ocr.Pipeline;
            // Formatted with the invariant culture to one decimal, so 87.26 is stored as "87.3"
            // whatever the server locale.
            metadata["ocrConfidence"] = ocr.MeanConfidence.ToString("0.0", CultureInfo.InvariantCulture);
            _logger.Debug($"OCR extracted {text.Length} chars from '{fileName}' via {ocr.Pipeline} " +
                          $"(conf={metadata["ocrConfidence"]})");

            return new DocumentExtraction
            {
                Text = text,
                Title = Path.GetFileNameWithoutExtension(fileName),
                Metadata = metadata
            };
        }
        catch (Exception ex)
        {
            metadata["ocr"] = "failed";
            metadata["ocrError"] = ex.Message;
            _logger.Error($"OCR failed for '{fileName}'", ex);
            return new DocumentExtraction
            {
                Text = string.Empty,
                Title = Path.GetFileNameWithoutExtension(fileName),
                Metadata = metadata
            };
        }
        finally
        {
            if (File.Exists(tempFile)) File.Delete(tempFile);
        }
    }

    private static string? FindTessData()
    {
        // Checks the app base folder and then the assembly's folder, and Distinct drops the second
        // one when it is the same path. An empty assembly path makes Path.Combine resolve
        // "tessdata" against the current directory.
        foreach (var root in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(BasicDocumentProcessor).Assembly.Location) ?? string.Empty }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var dir = Path.Combine(root, "tessdata");
            if (File.Exists(Path.Combine(dir, "eng.traineddata")))
                return dir;
        }
        return null;
    }

    /// <summary>
    /// Strips the named zip entries to text, one collapsed line per entry, and skips entries that
    /// are missing. Any exception returns empty text marked "openxml-failed", with nothing logged.
    /// </summary>
    private static DocumentExtraction ExtractOpenXml(Stream content, string fileName, Dictionary<string, string> metadata, params string[] entryNames)
    {
        metadata["extractor"] = "openxml";
        try
        {
            using var zip = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
            var sb = new StringBuilder();
            foreach (var name in entryNames)
            {
                var entry = zip.GetEntry(name);
                if (entry is null) continue;
                using var s = entry.Open();
                using var reader = new StreamReader(s);
                var raw = reader.ReadToEnd();
                // Tags are replaced by a space rather than removed, so adjacent text runs do not
                // merge into one word.
                var stripped = Regex.Replace(raw, "<[^>]+>", " ");
                stripped = WebUtility.HtmlDecode(stripped);
                stripped = Regex.Replace(stripped, "\\s+", " ").Trim();
                if (stripped.Length > 0)
                    sb.AppendLine(stripped);
            }

            return new DocumentExtraction
            {
                Text = sb.ToString().Trim(),
                Title = Path.GetFileNameWithoutExtension(fileName),
                Metadata = metadata
            };
        }
        catch (Exception)
        {
            metadata["extractor"] = "openxml-failed";
            return new DocumentExtraction
            {
                Text = string.Empty,
                Title = Path.GetFileNameWithoutExtension(fileName),
                Metadata = metadata
            };
        }
    }

    /// <summary>
    /// For example, "&lt;a:t&gt;Hi&lt;/a:t&gt;&lt;a:t&gt;&amp;amp;you&lt;/a:t&gt;" becomes "Hi
    /// &amp;you". Tags become spaces, entities are decoded, and whitespace runs collapse to a
    /// single space.
    /// </summary>
    private static string StripXml(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return string.Empty;
        var stripped = Regex.Replace(xml, "<[^>]+>", " ");
        stripped = WebUtility.HtmlDecode(stripped);
        return Regex.Replace(stripped, "\\s+", " ").Trim();
    }

    private static DocumentExtraction WithFileName(DocumentExtraction extraction, string fileName, bool photo = false)
    {
        // Even with empty text the result holds the prefix. For example, "scan.png" with no OCR
        // text becomes "[photo] scan.png", so the file can still be found by name.
        var name = Path.GetFileName(fileName);
        var prefix = photo ? $"[photo] {name}" : $"[file] {name}";
        var text = string.IsNullOrWhiteSpace(extraction.Text)
            ? prefix
            : $"{prefix}\n{extraction.Text}";

        // The metadata is copied into a new case-insensitive dictionary, so adding fileKind leaves
        // the extractor's dictionary as it was.
        var metadata = new Dictionary<string, string>(extraction.Metadata, StringComparer.OrdinalIgnoreCase)
        {
            ["fileKind"] = FileKinds.Describe(fileName)
        };

        return new DocumentExtraction
        {
            Text = text,
            Title = string.IsNullOrWhiteSpace(extraction.Title) ? Path.GetFileNameWithoutExtension(fileName) : extraction.Title,
            Metadata = metadata,
            Pages = extraction.Pages
        };
    }

    /// <summary>
    /// Picks Tesseract languages from the configured OCR languages (default <c>eng</c>).
    /// Use <c>auto</c> to combine the preferred installed packs, or <c>fra+deu</c> for explicit mixes.
    /// </summary>
    private string ResolveOcrLanguages(string tessDataDir)
    {
        // Lists the installed language packs by file name, without the "osd" pack, in
        // case-insensitive alphabetical order.
        var available = Directory.GetFiles(tessDataDir, "*.traineddata")
            .Select(path => Path.GetFileNameWithoutExtension(path)!)
            .Where(name => !name.Equals("osd", StringComparison.OrdinalIgnoreCase))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no packs installed, "eng" is returned.
        if (available.Count == 0)
            return "eng";

        var requested = _ocrLanguages?.Trim();
        if (string.IsNullOrWhiteSpace(requested) || requested.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // In "auto" mode (also used when nothing is configured), up to 10 installed codes are
            // taken in the order of the preferred list. If none of them is installed, the first 10
            // alphabetical packs are used instead.
            var preferred = LanguageSupport.PreferredOcrCodes
                .Where(code => available.Contains(code, StringComparer.OrdinalIgnoreCase))
                .Take(10)
                .ToList();

            if (preferred.Count == 0)
                preferred = available.Take(10).ToList();

            return string.Join("+", preferred);
        }

        // An explicit list keeps only codes that are installed, in the order given. "fra+xyz+deu"
        // with only fra and eng installed gives "fra".
        var tokens = requested.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(code => available.Contains(code, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (tokens.Count > 0)
            return string.Join("+", tokens);

        // When no requested code is installed, "eng" is used, or else the first pack in
        // alphabetical order if eng is missing.
        if (!available.Contains("eng"))
            return available[0];

        return "eng";
    }

    /// <summary>
    /// Double-checked: the unlocked test skips the lock once registration is done, and the second
    /// test inside the lock stops two threads from both registering.
    /// </summary>
    private static void EnsureExcelEncodings()
    {
        if (_excelEncodingReady)
            return;
        lock (ExcelInitLock)
        {
            if (_excelEncodingReady)
                return;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _excelEncodingReady = true;
        }
    }
}
