using Dalsavik.Tests.Engine;
using Dalsavik.Core.Engine;
using MemoryVault.Core.Configuration;
using MemoryVault.Core.Implementations;
using MemoryVault.Core.Models;

namespace Dalsavik.Tests.MemoryVault;

/// <summary>The memoryVault.chat node run through the engine, with no model file (the vault's own fallbacks).</summary>
public class MemoryVaultChatTests
{
    private static async Task<Dictionary<string, object?>> Chat(EngineHarness h, string message, string? filePath = null, string vault = "vault")
    {
        var settings = new Dictionary<string, object?>
        {
            ["message"] = message,
            ["MemoryVault:DataDirectory"] = Path.Combine(h.DataDir, vault),
            ["MemoryVault:Provider"] = "sqlite",
        };
        if (filePath is not null) settings["filePath"] = filePath;
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("memoryVault.chat", settings)));
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        return (Dictionary<string, object?>)ctx.NodeOutputs["n1"]!;
    }

    private static string Answer(Dictionary<string, object?> output) => (output.GetValueOrDefault("answer") ?? output["message"])?.ToString() ?? "";

    private static string SavePdf(EngineHarness h, string fileName, string body)
    {
        var path = Path.Combine(h.DataDir, fileName);
        File.WriteAllBytes(path, SamplePdf.Create(Path.GetFileNameWithoutExtension(fileName), body));
        return path;
    }

    private static async Task<string> StoreInvoice(EngineHarness h)
    {
        var stored = await Chat(h, "Save this invoice", SavePdf(h, "invoice-acme.pdf", "Supplier: Acme SRL. Total: 650 EUR. Due date: 2026-12-20."));
        return stored["title"]!.ToString()!;
    }

    [Fact]
    public async Task Stored_note_is_found_and_quoted_when_asked()
    {
        using var h = new EngineHarness();

        var stored = await Chat(h, "Remember this note: the garage door code is 4711");
        var answer = await Chat(h, "What is the garage door code?");
        var saved = await Chat(h, "Where did I save the garage door code?");

        Assert.Equal(true, stored["ok"]);
        Assert.Contains("4711", answer["answer"]?.ToString());
        Assert.Equal("ask", saved["intent"]);
        Assert.Contains("4711", Answer(saved));
    }

    [Fact]
    public async Task Invoice_fields_read_the_labelled_number_grouped_totals_and_a_day_first_date()
    {
        using var h = new EngineHarness();

        var cents = await Chat(h, "Save this invoice", SavePdf(h, "invoice-acme.pdf", "Invoice no: 12345. Total: 1,234.50 EUR. Date: 05.03.2026."));
        var whole = await Chat(h, "Save this invoice", SavePdf(h, "invoice-bolt.pdf", "Total: 2,500 EUR."));
        var due = await Chat(h, "Save this", SavePdf(h, "bolt-bill.pdf", "Invoice no: 556. Amount due 300 EUR."));
        const string nested = """{"tags":["tax"],"owner":{"name":"Ana"},"note":null}""";

        Assert.Equal(("12345", "1234.50", "2026-03-05"), (cents["invoiceNumber"]?.ToString(), cents["total"]?.ToString(), cents["invoiceDate"]?.ToString()));
        Assert.Equal("2500", whole["total"]?.ToString());
        Assert.Equal("invoice", due["category"]);
        Assert.Equal(nested, RuleBasedEntityExtractor.MergeMetadata(nested, new EntityExtractionResult()));
    }

    [Fact]
    public void Folder_ingest_pages_through_every_file_once()
    {
        using var h = new EngineHarness();
        var dir = Directory.CreateDirectory(Path.Combine(h.DataDir, "scans")).FullName;
        for (var i = 0; i < 650; i++) File.WriteAllText(Path.Combine(dir, $"scan{i}.txt"), "x");
        File.WriteAllText(Path.Combine(dir, "scan.pdf"), "x");
        var message = $"save all files from {dir}";

        var (page, _, more) = PathMentions.ResolveIngestPage(message, 500);
        var seen = page.ToList();
        while (more && seen.Count < 1000)
        {
            (var batch, more) = PathMentions.ResolveIngestBatch(message, seen.Count, 100);
            seen.AddRange(batch);
        }

        Assert.Equal((651, 651), (seen.Count, seen.Distinct().Count()));
        Assert.Equal([Path.Combine(dir, "scan.pdf")], PathMentions.ResolveIngestPage($"save only pdfs from {dir}", 500).ToImport);
    }

    [Fact]
    public async Task Pdf_note_and_image_are_stored_with_their_fields_and_text()
    {
        using var h = new EngineHarness();
        File.WriteAllText(Path.Combine(h.DataDir, "permit.txt"), "Parking permit 8842 Oak Street");
        using (var render = System.Diagnostics.Process.Start("text2image",
                   $"--text {h.DataDir}/permit.txt --outputbase {h.DataDir}/permit --font \"DejaVu Sans\" --fonts_dir /usr/share/fonts --xsize 800 --ysize 200 --margin 20")!)
            render.WaitForExit();

        var pdf = await Chat(h, "Save this invoice", SavePdf(h, "invoice-acme.pdf", "Supplier: Acme SRL. Total: 650 EUR. Due date: 2026-12-20."));
        var note = await Chat(h, "Remember this note: the spare key is under the blue pot");
        var image = await Chat(h, "Save this photo", Path.Combine(h.DataDir, "permit.tif"));

        Assert.Equal((true, "pdf", "650", "EUR"), (pdf["stored"], pdf["fileKind"], pdf["total"]?.ToString(), pdf["currency"]));
        Assert.Equal((true, "note"), (note["stored"], note["category"]));
        Assert.Equal((true, "image"), (image["stored"], image["fileKind"]));
        Assert.Contains("8842", image["extractedText"]?.ToString());
    }

    [Fact]
    public async Task Question_about_a_stored_pdf_is_answered_from_its_text()
    {
        using var h = new EngineHarness();
        await StoreInvoice(h);

        var answer = await Chat(h, "Who is the supplier on the invoice?");

        Assert.Equal("ask", answer["intent"]);
        Assert.Contains("Supplier: Acme SRL", Answer(answer));
    }

    [Fact]
    public async Task List_recent_preview_and_summary_show_the_stored_document()
    {
        using var h = new EngineHarness();
        var title = await StoreInvoice(h);

        var list = await Chat(h, "list my documents");
        var recent = await Chat(h, "show recent invoices");
        var preview = await Chat(h, "preview invoice-acme");
        var summary = await Chat(h, "summarize invoice-acme");

        Assert.Contains(title, Answer(list));
        Assert.Contains(title, Answer(recent));
        Assert.Contains("Acme SRL", preview["preview"]?.ToString());
        Assert.Equal(true, summary["isSummary"]);
        Assert.Contains("650 EUR", Answer(summary));
    }

    [Fact]
    public async Task Due_reminder_is_found_then_acknowledged()
    {
        using var h = new EngineHarness();

        var reminder = await Chat(h, "remind me now to pay the rent");
        var due = await Chat(h, "check due reminders");
        var ack = await Chat(h, "acknowledge reminders");
        var after = await Chat(h, "check due reminders");

        Assert.Equal(true, reminder["isReminder"]);
        Assert.Contains("pay the rent", Answer(due));
        Assert.Equal(1, ack["acknowledgedCount"]);
        Assert.Equal("No due reminders.", Answer(after));
    }

    [Fact]
    public async Task Rename_annotate_update_note_and_correct_field()
    {
        using var h = new EngineHarness();
        await Chat(h, "Save this document", SavePdf(h, "garden-plan.pdf", "Garden plan for spring. Total: 120 EUR."));
        var title = (await Chat(h, "list my documents"))["sourceTitles"] is string[] { Length: 1 } t ? t[0] : throw new Xunit.Sdk.XunitException("one item expected");

        var renamed = await Chat(h, $"rename {title} to Garden plan");
        // A correction without a document name applies to the item changed last.
        var corrected = await Chat(h, "No, the total is 150");
        var noted = await Chat(h, "add a note to Garden plan: water twice a week");
        var updated = await Chat(h, "update the note on Garden plan: water every day");
        var preview = await Chat(h, "preview Garden plan");

        Assert.Equal((true, "Garden plan"), (renamed["updated"], renamed["title"]));
        Assert.Equal(true, noted["stored"]);
        Assert.Equal(true, updated["updated"]);
        Assert.Equal((true, "Garden plan"), (corrected["updated"], corrected["title"]));
        Assert.Contains("total on \"Garden plan\" to 150", Answer(corrected));
        Assert.Contains("water every day", preview["preview"]?.ToString());
    }

    [Fact]
    public async Task Delete_waits_for_approval_then_trash_and_restore()
    {
        using var h = new EngineHarness();
        var title = await StoreInvoice(h);
        var proposed = await Chat(h, $"delete the document {title}");
        Assert.Equal((true, false), (proposed["requiresApproval"], proposed["deleted"]));

        // Chat may carry out deletes only where the host allows it; the user then confirms with "yes".
        Environment.SetEnvironmentVariable("MEMORYVAULT_CHAT_DESTRUCTIVE", "true");
        try
        {
            await Chat(h, "Save this invoice", SavePdf(h, "invoice-acme.pdf", "Supplier: Acme SRL. Total: 650 EUR."), vault: "open");
            var asked = await Chat(h, $"delete the document {title}", vault: "open");
            var deleted = await Chat(h, "yes", vault: "open");
            var trash = await Chat(h, "show trash", vault: "open");
            var restored = await Chat(h, $"restore {title}", vault: "open");
            var list = await Chat(h, "list my documents", vault: "open");

            Assert.Equal(false, asked["deleted"]);
            Assert.Equal(true, deleted["deleted"]);
            Assert.Contains(title, Answer(trash));
            Assert.Equal(true, restored["updated"]);
            Assert.Contains(title, Answer(list));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MEMORYVAULT_CHAT_DESTRUCTIVE", null);
        }
    }

    [Fact]
    public async Task Download_copies_the_file_and_extract_gives_its_fields()
    {
        using var h = new EngineHarness();
        var title = await StoreInvoice(h);

        var download = await Chat(h, $"download {title} to {Path.Combine(h.DataDir, "copy")}");
        var extract = await Chat(h, $"extract the data from {title}");

        Assert.Equal(true, download["downloaded"]);
        Assert.True(File.Exists(download["destinationPath"]?.ToString()));
        Assert.Contains("Total: 650", Answer(extract));
    }

    [Fact]
    public async Task Extract_and_correction_naming_a_missing_document_leave_the_stored_one_alone()
    {
        using var h = new EngineHarness();
        var title = await StoreInvoice(h);

        var extract = await Chat(h, "extract the data from \"garden-plan\"");
        var corrected = await Chat(h, "No, the total on \"garden-plan\" is 150");
        var invoice = await Chat(h, $"extract the data from {title}");

        Assert.Contains("could not find", Answer(extract));
        Assert.NotEqual(true, corrected["updated"]);
        Assert.Contains("Total: 650", Answer(invoice));
    }

    [Fact]
    public async Task Reminder_with_a_date_and_pm_time_is_due_then()
    {
        using var h = new EngineHarness();

        var reminder = await Chat(h, "remind me on 2030-05-20 at 5pm to renew the passport");

        var local = new DateTime(2030, 5, 20, 17, 0, 0);
        Assert.Equal(new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)), DateTimeOffset.Parse(reminder["reminderDueAt"]!.ToString()!));
    }

    [Fact]
    public async Task Empty_message_fails_the_step_and_the_vault_answers_it_with_help()
    {
        using var h = new EngineHarness();
        var graph = EngineHarness.Chain(("memoryVault.chat", new Dictionary<string, object?>
        {
            ["message"] = "",
            ["MemoryVault:DataDirectory"] = Path.Combine(h.DataDir, "vault"),
        }));

        var ctx = await h.RunOnceAsync(graph);
        var help = await MemoryVaultRuntime.Create(new MemoryVaultConfig { DataDirectory = Path.Combine(h.DataDir, "core") })
            .Conversation.HandleAsync("u1", "w1", new ConversationRequest { Message = " " });

        Assert.NotEqual(WorkflowRunState.Completed, ctx.State);
        Assert.Contains("Provide a message", ctx.ErrorMessage);
        Assert.Equal("help", help.Intent);
        Assert.Equal(ConversationIntentParser.HelpText(), help.Answer);
    }
}
