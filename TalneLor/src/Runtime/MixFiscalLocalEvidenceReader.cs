/*
 * Collects local diagnostic evidence about MixFiscal return processing from a backend directory.
 * It reads a JSON activity file and two service logs, each within its own byte budget, keeps
 * entries inside the request's time window, and turns them into diagnostic rows. ReadFromRootAsync
 * handles the sources in order: FindWindowEndAsync places the window end in the main output log,
 * then ReadActivity or ReadLog parses the text. ReadLog keeps a running aggregate row that later
 * lines enrich through the Classify, ExceptionType, Operation, Subject and Rank helpers. Rows with
 * identical content are then collapsed into one with an occurrence count, ordered newest first and
 * capped at 24.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Garrobex.Integration;

namespace TalneLor.Runtime;

public static class MixFiscalLocalEvidenceReader
{
    /// <summary>
    /// Captures a leading bracketed local timestamp that carries no offset, so callers convert it
    /// with the local time zone. All four patterns use a 50 ms match timeout; a timeout escapes to
    /// the per-source catch, which marks the result truncated.
    /// </summary>
    private static readonly Regex Timestamp = new(
        @"^\[(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2})\]",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Candidate tokens for SqlState: any standalone run of five digits or uppercase letters.
    /// ReadLog keeps only the first one listed in MixFiscalLocalDiagnosticRules.SqlStates.
    /// </summary>
    private static readonly Regex State = new(
        @"\b([0-9A-Z]{5})\b",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Captures the subject label, the product count (up to 8 digits) and the elapsed milliseconds
    /// (up to 10 digits). A 10-digit value above int.MaxValue fails TryParse in ReadLog, so that
    /// line is not treated as a page line.
    /// </summary>
    private static readonly Regex Page = new(
        @"MixFiscal return page applied for (PIS/COFINS|ICMS|NCM/CEST|IBS/CBS): (\d{1,8}) product\(s\) in (\d{1,10}) ms",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Captures an identifier of up to 64 characters after an English or Portuguese column or
    /// relation word, optionally quoted. IgnoreCase also admits uppercase letters, and ReadLog
    /// keeps the value only if MixFiscalLocalDiagnosticRules.Identifiers contains it.
    /// </summary>
    private static readonly Regex Identifier = new(
        @"(?:column|coluna|relation|relação) [""']?([a-z_][a-z0-9_]{0,63})",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
        TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Uses the backend root resolved by MixFiscalReviewClient; ReadFromRootAsync accepts an
    /// explicit root instead.
    /// </summary>
    public static Task<MixFiscalLocalDiagnosticEvidence> ReadAsync(
        MixFiscalDiagnosticRequest request,
        CancellationToken ct) =>
        ReadFromRootAsync(MixFiscalReviewClient.ResolveBackendRoot(), request, ct);

    internal static async Task<MixFiscalLocalDiagnosticEvidence> ReadFromRootAsync(
        string root,
        MixFiscalDiagnosticRequest request,
        CancellationToken ct)
    {
        var rows = new List<MixFiscalLocalDiagnosticRow>();
        // bytes counts everything read, including timestamp sampling. available turns true once
        // any source opens. truncated records any budget overflow, window cut or caught failure.
        var bytes = 0;
        var truncated = false;
        var available = false;
        // The service can write logs/monitor-api.out.log while this diagnostic is
        // reading, so these are explicit windows rather than snapshot
        // guarantees. Logical lines and JSON values that do not fit in their
        // cumulative budget mark the result as truncated.
        (string Relative, int Limit)[] sources =
        [
            ("monitor-activity-state.json", 65_536),
            (Path.Combine("logs", "monitor-api.out.log"), 6_815_744),
            (Path.Combine("logs", "monitor-api.err.log"), 1_048_576)
        ];

        // A missing root, or one that is a reparse point, yields an empty result with available
        // and truncated both false, and no source is opened.
        if (!Directory.Exists(root) ||
            HasReparsePoint(root))
            return new(false, false, 0,
                Array.Empty<MixFiscalLocalDiagnosticRow>(), true);

        foreach (var (relative, limit) in sources)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(root, relative);
            try
            {
                // Absent sources, and sources whose file or parent directory is a reparse point,
                // are skipped without marking truncation.
                if (!File.Exists(path) ||
                    HasReparsePoint(path) ||
                    HasReparsePoint(Path.GetDirectoryName(path)))
                    continue;

                // Sharing ReadWrite and Delete lets the running service keep appending to or
                // replacing the file while it is open here.
                await using var stream = new FileStream(path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 4096,
                    FileOptions.Asynchronous);
                available = true;
                var length = stream.Length;
                // An oversized JSON file is skipped whole, because a cut-off prefix could not be
                // parsed; the skip still counts as truncation.
                if (relative.EndsWith(".json", StringComparison.Ordinal) &&
                    length > limit)
                {
                    truncated = true;
                    continue;
                }

                // Only the main output log is windowed by timestamp. The other sources end at
                // their current length and cost nothing for discovery.
                var (endOffset, discovery) = relative.EndsWith(
                        "monitor-api.out.log", StringComparison.Ordinal)
                    ? await FindWindowEndAsync(
                        stream, length, request.ToUtc, ct)
                    : (length, 0);
                bytes += discovery;
                // The read covers the last limit bytes before endOffset. For example, with
                // endOffset 10,000,000 and the 6,815,744 limit, count is 6,815,744 and reading
                // starts at 3,184,256. The int cast holds because count never exceeds limit.
                var count = (int)Math.Min(endOffset, limit);
                var startOffset = Math.Max(0L, endOffset - count);
                stream.Seek(startOffset, SeekOrigin.Begin);
                var data = new byte[count];
                var read = 0;
                // ReadAsync may return fewer bytes than requested, so this loops. A zero read
                // means the file shrank, and the shorter buffer is decoded.
                while (read < count)
                {
                    var next = await stream.ReadAsync(
                        data.AsMemory(read), ct);
                    if (next == 0) break;
                    read += next;
                }
                bytes += read;
                var text = Encoding.UTF8.GetString(data, 0, read);
                // When the window starts mid-file, the first line is usually partial and is
                // dropped. Text with no newline at all is discarded entirely.
                if (length > limit || endOffset < length)
                {
                    truncated = true;
                    if (startOffset > 0)
                    {
                        var firstLine = text.IndexOf('\n');
                        text = firstLine < 0 ? "" : text[(firstLine + 1)..];
                    }
                }
                if (relative.EndsWith(".json", StringComparison.Ordinal))
                    ReadActivity(text, request, rows);
                else ReadLog(text, request, rows, ct);
            }
            catch (Exception exception) when (
                exception is IOException or
                UnauthorizedAccessException or JsonException or
                RegexMatchTimeoutException or InvalidOperationException or
                ArgumentException)
            {
                // A listed failure abandons only the current source and marks the result
                // truncated; rows that source already added are kept. Cancellation and other
                // exception types propagate.
                truncated = true;
            }
        }

        // Rows equal in every tuple member collapse into the newest of them, carrying the group
        // size as Occurrences. OccurredAt and members outside the tuple do not split groups.
        var bounded = rows.GroupBy(r => (
                r.Source, r.Status, r.Phase, r.Subject, r.Operation, r.Code,
                r.ExceptionType, r.SqlState, r.Identifier, r.Fields,
                r.Validation, r.UnknownFields))
            .Select(group => group.OrderByDescending(r => r.OccurredAt)
                .First() with { Occurrences = group.Count() })
            .OrderByDescending(r => r.OccurredAt).ToArray();
        // Only the 24 newest groups are returned, and having more than 24 also marks the result
        // truncated.
        return new(available, truncated || bounded.Length > 24, bytes,
            bounded.Take(24).ToArray(), true);
    }

    // Bisects the log by line timestamps to find an end offset near the
    // request end. Files whose samples carry no readable timestamp are read
    // up to their full length.
    private static async Task<(long EndOffset, int Discovery)> FindWindowEndAsync(
        FileStream stream,
        long length,
        DateTimeOffset toUtc,
        CancellationToken ct)
    {
        // Files shorter than one sample are read whole, with no discovery cost.
        if (length < 8_192)
            return (length, 0);

        // charged accumulates the bytes read by every sample and is returned as the discovery
        // cost.
        var charged = 0;
        // Reads up to 8,192 bytes at offset and drops the leading partial line unless the offset
        // is the file start. It returns the stamp of the last parseable timestamped line in the
        // chunk, plus the bytes read.
        async Task<(DateTimeOffset? Stamp, int Next)> Sample(long offset)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            var data = new byte[(int)Math.Min(8_192, length - offset)];
            var read = await stream.ReadAsync(data, ct);
            charged += read;
            var text = Encoding.UTF8.GetString(data, 0, read);
            var first = text.IndexOf('\n');
            if (offset > 0 && first >= 0)
                text = text[(first + 1)..];
            using var lines = new StringReader(text);
            DateTimeOffset? stamp = null;
            while (lines.ReadLine() is { } line)
            {
                var match = Timestamp.Match(line);
                if (match.Success && DateTime.TryParseExact(
                        match.Groups[1].Value,
                        "yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var local) &&
                    !TimeZoneInfo.Local.IsInvalidTime(local))
                    stamp = new DateTimeOffset(local,
                        TimeZoneInfo.Local.GetUtcOffset(local)).ToUniversalTime();
            }
            return (stamp, read);
        }

        // A tail stamped before the request end means the whole file precedes it; else bisect.
        var tail = await Sample(Math.Max(0, length - 8_192));
        // A tail without any readable stamp also falls back to reading the full length.
        if (tail.Stamp is null || tail.Stamp.Value < toUtc)
            return (length, charged);

        // The window end lies between low and high plus one sample. low moves past a sampled chunk
        // because that chunk's last stamp precedes toUtc.
        var low = 0L;
        var high = length;
        // After eight bisections the traversal is at most length / 256, so the
        // 24-iteration ceiling is a malformed-log safeguard rather than a
        // correctness limit for normal files.
        for (var i = 0; i < 24 && high - low > 8_192; i++)
        {
            var middle = low + ((high - low) / 2);
            var sample = await Sample(middle);
            // A chunk with no readable timestamp abandons the search and reads up to the full
            // length.
            if (sample.Stamp is null)
                return (length, charged);
            // For example, with length 1,000,000, a chunk at 500,000 whose last stamp is at or
            // after toUtc sets high to 500,000. If the stamp is earlier and 8,192 bytes were read,
            // low becomes 508,192.
            if (sample.Stamp.Value >= toUtc)
                high = middle;
            else
                low = Math.Min(length, middle + sample.Next);
        }
        // The extra 8,192 bytes past high cover the chunk starting at high, whose lines may still
        // precede toUtc; ReadLog's Within check drops anything later.
        return (Math.Min(length, high + 8_192), charged);
    }

    /// <summary>
    /// Throws when the path does not exist, so callers check existence first or rely on the
    /// per-source catch.
    /// </summary>
    private static bool HasReparsePoint(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static void ReadActivity(
        string text,
        MixFiscalDiagnosticRequest request,
        List<MixFiscalLocalDiagnosticRow> rows)
    {
        // Non-array roots yield no rows, and malformed JSON throws JsonException to the caller's
        // catch.
        using var document = JsonDocument.Parse(text);
        if (document.RootElement.ValueKind != JsonValueKind.Array) return;
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // Keeps only entries keyed mixfiscal-returns whose updatedAt parses and falls inside
            // the window. The key check also guarantees item is an object before Number runs.
            if (Read(item, "key") != "mixfiscal-returns" ||
                !DateTimeOffset.TryParse(Read(item, "updatedAt"),
                    out var at) ||
                !Within(at, request))
                continue;

            var status = Read(item, "status");
            var title = Read(item, "title");
            // A recognised message wins; otherwise the code comes from status, and any unlisted
            // status is treated as running.
            var code = Classify(Read(item, "message"));
            if (code == "unclassified")
                code = status switch
                {
                    "success" => "activity_success",
                    "failed" => "run_failed",
                    "attention" => "activity_attention",
                    _ => "activity_running"
                };
            // Duration is updatedAt minus startedAt in milliseconds, clamped to int.MaxValue. It
            // is null when startedAt is missing, unparseable or later than updatedAt.
            int? duration = DateTimeOffset.TryParse(Read(item, "startedAt"),
                    out var started) && at >= started
                ? (int?)Math.Min(int.MaxValue,
                    (at - started).TotalMilliseconds)
                : null;

            // Phase is apply only while the status is applying; every other status gets unknown.
            rows.Add(new(at, "monitor_activity",
                NormalizeStatus(status),
                status == "applying" ? "apply" : "unknown", Subject(title),
                "return_polling", code, "", "", "", duration,
                Number(item, "productsAnalyzed"), 1, "", "", false));
        }
    }

    /// <summary>
    /// Scans lines in order. It emits one row per page line and opens one aggregate row per failure
    /// line. active indexes the failure row that following lines may enrich, and -1 means no row is
    /// open.
    /// </summary>
    private static void ReadLog(
        string text,
        MixFiscalDiagnosticRequest request,
        List<MixFiscalLocalDiagnosticRow> rows,
        CancellationToken ct)
    {
        using var lines = new StringReader(text);
        string? line;
        var active = -1;
        // lineCount limits how many unstamped lines may follow the last stamped line, at most 64.
        var lineCount = 0;
        // lastAt is the time of the latest failure row, and unstamped lines inherit it.
        DateTimeOffset lastAt = default;
        while ((line = lines.ReadLine()) is not null)
        {
            ct.ThrowIfCancellationRequested();
            // Skip overlong physical lines.
            if (line.Length > 8_192) continue;
            DateTimeOffset at;
            // Stamped lines whose local time is invalid or outside the window close the aggregate
            // and are ignored.
            if (Timestamp.Match(line) is { Success: true } stamp)
            {
                if (!DateTime.TryParseExact(
                        stamp.Groups[1].Value,
                        "yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var local) ||
                    TimeZoneInfo.Local.IsInvalidTime(local))
                {
                    active = -1;
                    continue;
                }
                at = new DateTimeOffset(local,
                    TimeZoneInfo.Local.GetUtcOffset(local))
                    .ToUniversalTime();
                if (!Within(at, request))
                {
                    active = -1;
                    continue;
                }
                lineCount = 0;
            }
            else
            {
                // An unstamped line continues an aggregate only if one is open, it is within the
                // 64-line limit, and it starts with a space or one of the listed namespace
                // prefixes; otherwise the aggregate closes. Because of short-circuiting, lineCount
                // grows only while an aggregate is open.
                if (active < 0 ||
                    ++lineCount > 64 ||
                    (!line.StartsWith(" ", StringComparison.Ordinal) &&
                        !line.StartsWith("System.", StringComparison.Ordinal) &&
                        !line.StartsWith("Npgsql.", StringComparison.Ordinal) &&
                        !line.StartsWith("IntegracaoMix.",
                            StringComparison.Ordinal)))
                {
                    active = -1;
                    continue;
                }
                at = lastAt;
            }
            // Measured against the last failure's time: a stamped line more than 4 seconds later,
            // or earlier, closes the aggregate. For example, a failure at 10:00:00 keeps absorbing
            // stamped lines through 10:00:04.
            if (at - lastAt > TimeSpan.FromSeconds(4) || at < lastAt)
            {
                // A gap or clock step ends the current aggregate.
                active = -1;
            }
            // A page line becomes a standalone success row and closes any aggregate, so page rows
            // are never enriched.
            if (Page.Match(line) is { Success: true } page &&
                int.TryParse(page.Groups[2].Value, out var analyzed) &&
                int.TryParse(page.Groups[3].Value, out var duration))
            {
                rows.Add(new(at, "monitor_log", "success", "apply",
                    Subject(page.Groups[1].Value), "page_application",
                    "page_completed", "", "", "", duration, analyzed, 1,
                    "", "", false));
                active = -1;
                continue;
            }

            // Any of these failure texts opens a new aggregate. The polling text chooses the
            // polling codes; the other texts choose the page-application codes.
            if (line.Contains("MixFiscal return polling failed.",
                    StringComparison.Ordinal) ||
                line.Contains("Nao foi possivel aplicar retorno MixFiscal do" +
                    " produto", StringComparison.Ordinal) ||
                line.Contains("Nao foi possivel atualizar status",
                    StringComparison.Ordinal))
            {
                var polling = line.Contains("polling failed",
                    StringComparison.Ordinal);
                rows.Add(new(at, "monitor_log", "failed",
                    polling ? "unknown" : "apply", "unknown",
                    polling ? "return_polling" : "page_application",
                    polling ? "run_failed" : "application_failed",
                    "", "", "", null, null, 1, "", "", false));
                active = rows.Count - 1;
                lastAt = at;
            }
            // The failure line itself falls through to this point, so its own exception type,
            // codes and fields enrich the row it just created.
            if (active < 0) continue;
            var aggregate = rows[active];
            var exceptionType = ExceptionType(line);
            var lineCode = Classify(line);
            // Takes the first five-character token found in the allowed SqlStates set, or empty if
            // none is.
            var sqlState = State.Matches(line).Select(m => m.Groups[1].Value)
                .FirstOrDefault(MixFiscalLocalDiagnosticRules.SqlStates.Contains) ?? "";
            var identifier = Identifier.Match(line).Groups[1].Value;
            if (!MixFiscalLocalDiagnosticRules.Identifiers.Contains(identifier))
                identifier = "";
            var operation = Operation(line);
            var (lineFields, detailCode, unknownFields) =
                MixFiscalValidationDetails.Read(line, lineCode,
                    aggregate.Code);
            string validation;
            // Fields accumulate as a sorted, distinct union across lines. Only the first 16 are
            // stored, and more than 16 sets UnknownFields.
            var fields = aggregate.Fields.Split(',',
                    StringSplitOptions.RemoveEmptyEntries)
                .Concat(lineFields.Split(',', StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();
            var validationDetail = detailCode.Length > 0;
            // The first validation detail sticks, except that icms_required_values or
            // ibs_required_values replace whatever was there.
            if (validationDetail &&
                (aggregate.Validation.Length == 0 ||
                    detailCode is "icms_required_values" or
                        "ibs_required_values"))
                validation = detailCode;
            else
                validation = aggregate.Validation;
            // Code becomes database once any allowed SqlState has been seen and then stays
            // database; otherwise a classified line overrides it. Operation keeps the highest
            // Rank. Phase turns persist on persist operations and keeps it, while apply is set
            // only when the phase is not already persist. Subject is resolved from the validation
            // and the full field list only while it is still unknown.
            rows[active] = aggregate with
            {
                Code = sqlState.Length > 0 || aggregate.SqlState.Length > 0
                    ? "database"
                    : lineCode == "unclassified" ? aggregate.Code : lineCode,
                SqlState = sqlState.Length > 0 ? sqlState : aggregate.SqlState,
                ExceptionType = exceptionType.Length > 0
                    ? exceptionType : aggregate.ExceptionType,
                Identifier = identifier.Length > 0
                    ? identifier : aggregate.Identifier,
                Fields = string.Join(',', fields.Take(16)),
                Validation = validation,
                UnknownFields = aggregate.UnknownFields || unknownFields ||
                    fields.Length > 16,
                Subject = aggregate.Subject == "unknown"
                    ? MixFiscalValidationDetails.Subject(validation,
                        string.Join(',', fields))
                    : aggregate.Subject,
                Operation = Rank(operation) > Rank(aggregate.Operation)
                    ? operation : aggregate.Operation,
                Phase = operation is "persist_inbox" or "mark_status"
                    ? "persist"
                    : operation is "normalize" or "page_application" or "fiscal_evidence" &&
                        aggregate.Phase != "persist"
                        ? "apply"
                        : aggregate.Phase
            };
        }
    }

    /// <summary>
    /// Used by ReadLog so the highest-ranked operation seen in a trace wins. For example, normalize
    /// (3) replaces page_application (2), but nothing replaces a rank-4 operation.
    /// </summary>
    private static int Rank(string operation) => operation switch
    {
        "persist_inbox" or "mark_status" or "fiscal_evidence" => 4,
        "normalize" => 3,
        "page_application" => 2,
        "return_polling" => 1,
        _ => 0
    };

    /// <summary>
    /// The first match wins, so order matters. A line holding both TimeoutException and
    /// NpgsqlException classifies as timeout, and 57014 anywhere yields database before any timeout
    /// check. Matching is ordinal on partial phrases and case-sensitive, except for the
    /// reading-attempt timeout text.
    /// </summary>
    private static string Classify(string text)
    {
        if (text.Contains("retorno inclui campos ou cen",
                StringComparison.Ordinal) &&
            text.Contains("atendidos por esta", StringComparison.Ordinal))
            return "unsupported_fields";
        if (text.Contains("campo fiscal vazio", StringComparison.Ordinal))
            return "empty_fiscal_field";
        if (text.Contains("trouxe todos os dados necess",
                StringComparison.Ordinal))
            return "incomplete_data";
        if (text.Contains("GestoresSequenceIntegrityException",
                StringComparison.Ordinal)) return "sequence_integrity";
        if (text.Contains("57014", StringComparison.Ordinal)) return "database";
        if (text.Contains("TimeoutException", StringComparison.Ordinal) ||
            text.Contains("Timeout during reading attempt",
                StringComparison.OrdinalIgnoreCase)) return "timeout";
        if (text.Contains("OperationCanceledException",
                StringComparison.Ordinal) ||
            text.Contains("TaskCanceledException", StringComparison.Ordinal))
            return "cancelled";
        if (text.Contains("NpgsqlException", StringComparison.Ordinal) ||
            text.Contains("PostgresException", StringComparison.Ordinal))
            return "database";
        if (text.Contains("tempo esperado", StringComparison.Ordinal))
            return "communication_interrupted";
        if (text.Contains("código e EAN", StringComparison.Ordinal) ||
            (text.Contains("produto ou o cen", StringComparison.Ordinal) &&
                text.Contains("fiscal mudou", StringComparison.Ordinal)))
            return "identity";
        if (text.Contains("formato que", StringComparison.Ordinal) &&
            text.Contains("ser validado", StringComparison.Ordinal))
            return "invalid_response";
        return "unclassified";
    }

    /// <summary>
    /// Returns the first name in array order that occurs in the text, so PostgresException wins
    /// over NpgsqlException on the same line; returns empty when none occurs.
    /// </summary>
    private static string ExceptionType(string text) =>
        new[]
        {
            "FiscalIntegrationFailure", "GestoresSequenceIntegrityException",
            "ArgumentException", "JsonException", "PostgresException",
            "NpgsqlException", "OperationCanceledException",
            "TaskCanceledException", "TimeoutException",
            "InvalidOperationException"
        }.FirstOrDefault(name => text.Contains(name, StringComparison.Ordinal)) ?? "";

    /// <summary>
    /// Persistence and status-marking names are checked before apply names, so a line naming
    /// several methods maps to the earliest check that matches.
    /// </summary>
    private static string Operation(string text)
    {
        if (text.Contains("PersistIncomingRecordsAsync", StringComparison.Ordinal))
            return "persist_inbox";
        if (text.Contains("TryMarkAsync", StringComparison.Ordinal) ||
            text.Contains("MarkAsync", StringComparison.Ordinal))
            return "mark_status";
        if (text.Contains("FiscalConformanceEvidence", StringComparison.Ordinal))
            return "fiscal_evidence";
        if (text.Contains("ProductTaxNormalizationService", StringComparison.Ordinal))
            return "normalize";
        if (text.Contains("ApplyRecordsAsync", StringComparison.Ordinal) ||
            text.Contains("ApplyAsync", StringComparison.Ordinal))
            return "page_application";
        return "unknown";
    }

    /// <summary>
    /// Checks are case-insensitive and IBS/CBS comes first, so a title mentioning both ICMS and CBS
    /// maps to ibs_cbs.
    /// </summary>
    private static string Subject(string text)
    {
        if (text.Contains("IBS", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("CBS", StringComparison.OrdinalIgnoreCase))
            return "ibs_cbs";
        if (text.Contains("PIS", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("COFINS", StringComparison.OrdinalIgnoreCase))
            return "pis_cofins";
        if (text.Contains("ICMS", StringComparison.OrdinalIgnoreCase))
            return "icms";
        if (text.Contains("NCM", StringComparison.OrdinalIgnoreCase))
            return "ncm_cest";
        return "unknown";
    }

    /// <summary>
    /// The window is half-open, so an event exactly at ToUtc is excluded.
    /// </summary>
    private static bool Within(DateTimeOffset at, MixFiscalDiagnosticRequest request) =>
        at >= request.FromUtc && at < request.ToUtc;

    /// <summary>
    /// Folds running and applying into running; any other value becomes unknown.
    /// </summary>
    private static string NormalizeStatus(string status) =>
        status is "success" or "failed" or "attention" ? status :
        status is "running" or "applying" ? "running" : "unknown";

    /// <summary>
    /// Returns empty for non-objects, missing properties and non-string values, so callers compare
    /// strings without null checks.
    /// </summary>
    private static string Read(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object &&
        item.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Keeps only non-negative values that fit in Int32; anything else gives null. It does not
    /// check the element kind and relies on callers passing objects.
    /// </summary>
    private static int? Number(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var result) && result >= 0 ? result : null;
}
