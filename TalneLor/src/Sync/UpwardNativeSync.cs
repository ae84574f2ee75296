/*
 * Pulls pending records upward from the RemoteEngine, applies them to the Gestores PostgreSQL
 * database, and confirms the applied records back, one module at a time. The three public Run
 * methods share one single-slot lock, so only one cycle runs at a time. They wrap each module in
 * RunExistingModuleAsync, which turns any exception into a failed SyncModuleResult. Each module
 * drains in rounds, bounded by a batch size and a round limit, and ends on an empty batch, a short
 * batch or zero confirmations. The response helpers read success, error, data.records and
 * data.confirmed from dictionaries whose values may be JsonElement. A separate query finds a
 * single product in Gestores by id, code or barcode.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TalneLor.Contracts;
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using Npgsql;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    /// <summary>
    /// One slot shared by the three Run methods: each waits here before any work and releases in
    /// finally, so a prices-only or AppHub run queues behind a full cycle. If the wait itself is
    /// cancelled, it throws before the try block, so nothing is released.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Used both as the module name sent to the RemoteEngine and as the result label.
    /// </summary>
    private const string ProdutosPrecosTable = "produtos_precos";
    // Named after the remote tables the AppHub immediate lane pulls.
    private const string AppHubInventoryAdjustmentsModule = "apphub_inventory_adjustments";
    /// <summary>
    /// The second module of the AppHub immediate lane; it runs only after the adjustments module.
    /// </summary>
    private const string AppHubProductLookupRequestsModule = "apphub_product_lookup_requests";
    private readonly EngineOptions _options;
    private readonly GestoresDatabase _database;
    private readonly RemoteEngineClient _remoteEngine;
    private readonly UpwardOrdersNativeSync _ordersSync;
    private readonly UpwardPromotionsNativeSync _promotionsSync;
    private readonly ILogger<UpwardNativeSync> _logger;

    /// <summary>
    /// Only stores the collaborators; nothing is validated or opened here.
    /// </summary>
    public UpwardNativeSync(
        EngineOptions options,
        GestoresDatabase database,
        RemoteEngineClient remoteEngine,
        UpwardOrdersNativeSync ordersSync,
        UpwardPromotionsNativeSync promotionsSync,
        ILogger<UpwardNativeSync> logger)
    {
        _options = options;
        _database = database;
        _remoteEngine = remoteEngine;
        _ordersSync = ordersSync;
        _promotionsSync = promotionsSync;
        _logger = logger;
    }

    /// <summary>
    /// Finds one active product that is shown to the sales force. The search matches the id, the
    /// product code or a barcode, from the product or from an active multi-unit row, as text or in
    /// digits-only form. Ranking puts an exact product barcode first, then a multi-unit barcode,
    /// then the product code; ties go to the requested branch, then to the lowest id. Stock is the
    /// sum of est_estoque for the branch and the local configured in tab_configuracao, or 0 when
    /// nothing joins.
    /// </summary>
    private async Task<AppHubProductLookupResult?> LookupAppHubProductInGestoresAsync(string search, int codFilial, CancellationToken cancellationToken)
    {
        // Example: "789-123" gives "789123", which also matches a stored barcode "789.123" once
        // the query strips its non-digits. A search with no digits leaves this empty, and the
        // length(@p1) > 0 guards then switch the digits-only matches off.
        var digits = new string(search.Where(char.IsDigit).ToArray());

        // Each lookup opens its own connection; the transaction covers only this one read and is
        // committed right after it.
        await using var connection = new NpgsqlConnection(BuildGestoresConnectionString(_options.Gestores));
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var rows = await QueryAsync(connection, transaction, @"select ep.id_produto,
       ep.cod_produto,
       coalesce(nullif(trim(ep.cod_barra), ''), nullif(trim(mu.cod_barra), ''), '') as cod_barra,
       ep.desc_produto,
       ep.desc_pdv,
       coalesce(u.sigla_un, '') as unidade_sigla,
       coalesce(ep.inativo, 'N') as inativo,
       coalesce(ep.sit, 'A') as sit,
       coalesce(ep.exibir_forca_venda, 'S') as exibir_forca_venda,
       coalesce(sum(e.saldo_atual), 0) as saldo_atual
from est_produto ep
left join est_produto_mult_unid mu
  on mu.id_produto = ep.id_produto
 and coalesce(mu.inativo, 'N') <> 'S'
left join cad_unidade u on u.id_unidade = ep.id_unidade
left join tab_configuracao tc on tc.cod_filial = @p2
left join est_estoque e
  on e.id_produto = ep.id_produto
 and e.cod_filial = @p2
 and e.id_local = tc.id_local
where coalesce(ep.sit, 'A') <> 'E'
  and coalesce(ep.inativo, 'N') <> 'S'
  and coalesce(ep.exibir_forca_venda, 'S') = 'S'
  and (
        ep.id_produto::text = @p0
     or ep.cod_produto::text = @p0
     or trim(coalesce(ep.cod_barra, '')) = @p0
     or trim(coalesce(mu.cod_barra, '')) = @p0
     or (length(@p1) > 0 and regexp_replace(coalesce(ep.cod_barra, ''), '[^0-9]', '', 'g') = @p1)
     or (length(@p1) > 0 and regexp_replace(coalesce(mu.cod_barra, ''), '[^0-9]', '', 'g') = @p1)
  )
group by ep.id_produto, ep.cod_produto, ep.cod_barra, mu.cod_barra,
         ep.desc_produto, ep.desc_pdv, u.sigla_un, ep.inativo, ep.sit,
         ep.exibir_forca_venda, ep.cod_filial
order by case
           when trim(coalesce(ep.cod_barra, '')) = @p0 then 0
           when trim(coalesce(mu.cod_barra, '')) = @p0 then 1
           when ep.cod_produto::text = @p0 then 2
           else 3
         end,
         case when ep.cod_filial = @p2 then 0 else 1 end,
         ep.id_produto
limit 1", [search, digits, codFilial], cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // No match at all, or a row without a positive id, yields null instead of a result.
        if (rows.Count == 0)
            return null;

        var row = rows[0];
        var idProduto = ToNullableInt(row.GetValueOrDefault("id_produto"));
        if (idProduto is not > 0)
            return null;

        // Fallbacks: the code falls back to the id as text and the barcode to the raw search. The
        // description falls back to desc_pdv, then to "Produto {id}". The unit falls back to "UN",
        // the flags to N, A and S, and the stock to 0.
        return new AppHubProductLookupResult(
            idProduto.Value,
            ReadString(row.GetValueOrDefault("cod_produto")) ?? idProduto.Value.ToString(CultureInfo.InvariantCulture),
            ReadString(row.GetValueOrDefault("cod_barra")) ?? search,
            ReadString(row.GetValueOrDefault("desc_produto")) ?? ReadString(row.GetValueOrDefault("desc_pdv")) ?? $"Produto {idProduto.Value}",
            ReadString(row.GetValueOrDefault("desc_pdv")),
            ReadString(row.GetValueOrDefault("unidade_sigla")) ?? "UN",
            ReadString(row.GetValueOrDefault("inativo")) ?? "N",
            ReadString(row.GetValueOrDefault("sit")) ?? "A",
            ReadString(row.GetValueOrDefault("exibir_forca_venda")) ?? "S",
            ToDecimal(row.GetValueOrDefault("saldo_atual"), 0m));
    }

    /// <summary>
    /// Maps a database value to int or null. A long outside the int range falls to the text parse,
    /// which fails, so it yields null. A decimal goes through Convert.ToInt32, which rounds to the
    /// nearest even number (12.5 gives 12) and throws if out of range.
    /// </summary>
    private static int? ToNullableInt(object? value)
    {
        if (value is null or DBNull)
            return null;

        return value switch
        {
            int intValue => intValue,
            long longValue when longValue >= int.MinValue && longValue <= int.MaxValue => (int)longValue,
            decimal decimalValue => Convert.ToInt32(decimalValue),
            _ => int.TryParse(value.ToString(), out var parsed) ? parsed : null
        };
    }

    /// <summary>
    /// Returns the fallback for null, DBNull or text that won't parse. Text is parsed with
    /// NumberStyles.Any and the invariant culture, so "." is the decimal separator whatever the
    /// machine's locale.
    /// </summary>
    internal static decimal ToDecimal(object? value, decimal fallback)
    {
        if (value is null or DBNull)
            return fallback;

        return value switch
        {
            decimal decimalValue => decimalValue,
            double doubleValue => Convert.ToDecimal(doubleValue, CultureInfo.InvariantCulture),
            int intValue => intValue,
            long longValue => longValue,
            _ => decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback
        };
    }

    /// <summary>
    /// Per tenant it runs the four customer modules and pedidos, plus produtos_precos and promocoes
    /// for the primary tenant only. So a primary tenant adds 7 results and each other tenant adds
    /// 5. The modules run one after another, and a failing module doesn't stop the next one because
    /// RunExistingModuleAsync catches every exception.
    /// </summary>
    public async Task<IReadOnlyList<SyncModuleResult>> RunAllAsync(EngineActivationState activation, CancellationToken cancellationToken)
    {
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            var tenantCnpjs = ResolveActivationTenantCnpjs(activation);
            var primaryTenantCnpj = OnlyDigits(activation.TenantCnpj);

            var results = new List<SyncModuleResult>();
            foreach (var tenantCnpj in tenantCnpjs)
            {
                // Only a 14-digit tenant gets a " (cnpj)" suffix; the raw or empty fallback from
                // ResolveActivationTenantCnpjs keeps bare module names.
                var labelSuffix = tenantCnpj.Length == 14 ? $" ({tenantCnpj})" : string.Empty;
                // When the activation's TenantCnpj holds no digits, every tenant counts as
                // primary. Otherwise the digits are compared: "12.345.678/0001-90" and
                // "12345678000190" match.
                var isPrimaryTenant = string.IsNullOrWhiteSpace(primaryTenantCnpj) || OnlyDigits(tenantCnpj) == primaryTenantCnpj;

                results.Add(await RunExistingModuleAsync("clientes", () => SyncClientesAsync(tenantCnpj, cancellationToken), cancellationToken, labelSuffix));
                results.Add(await RunExistingModuleAsync("clientes_enderecos", () => SyncClientesEnderecosAsync(tenantCnpj, cancellationToken), cancellationToken, labelSuffix));
                results.Add(await RunExistingModuleAsync("clientes_telefones", () => SyncClientesTelefonesAsync(tenantCnpj, cancellationToken), cancellationToken, labelSuffix));
                results.Add(await RunExistingModuleAsync("clientes_emails", () => SyncClientesEmailsAsync(tenantCnpj, cancellationToken), cancellationToken, labelSuffix));
                results.Add(await RunExistingModuleAsync("pedidos", () => SyncPedidosAsync(tenantCnpj, cancellationToken), cancellationToken, labelSuffix));
                if (isPrimaryTenant)
                {
                    // Produtos, precos e promocoes continuam usando o tenant principal do motor.
                    results.Add(await RunExistingModuleAsync(ProdutosPrecosTable, () => SyncProdutosPrecosAsync(tenantCnpj, cancellationToken), cancellationToken, labelSuffix));
                    results.Add(await RunExistingModuleAsync("promocoes", () => _promotionsSync.SyncPromocoesAsync(tenantCnpj, cancellationToken), cancellationToken, labelSuffix));
                }
            }

            return results;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Runs the adjustments module and then the lookup-requests module, and merges them into one
    /// result. Records are summed, success needs both, and the error is the adjustments error if
    /// that module failed, else the lookup error (null when both succeed). The TenantCnpj is passed
    /// as given, not reduced to digits.
    /// </summary>
    public async Task<SyncModuleResult> RunAppHubInventoryImmediateAsync(EngineActivationState activation, CancellationToken cancellationToken)
    {
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            var tenantCnpj = activation.TenantCnpj ?? string.Empty;
            var adjustments = await RunExistingModuleAsync(AppHubInventoryAdjustmentsModule, () => SyncAppHubInventoryAdjustmentsAsync(tenantCnpj, cancellationToken), cancellationToken);
            var lookupRequests = await RunExistingModuleAsync(AppHubProductLookupRequestsModule, () => SyncAppHubProductLookupRequestsAsync(tenantCnpj, cancellationToken), cancellationToken);
            return new SyncModuleResult(
                "apphub_immediate",
                "apphub_immediate",
                adjustments.Records + lookupRequests.Records,
                adjustments.Success && lookupRequests.Success,
                adjustments.Success ? lookupRequests.Error : adjustments.Error);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Uses only the activation's main TenantCnpj, as given, and ignores TenantCnpjs; it returns
    /// the two results in the order prices, then promotions.
    /// </summary>
    public async Task<IReadOnlyList<SyncModuleResult>> RunPricesOnlyAsync(EngineActivationState activation, CancellationToken cancellationToken)
    {
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            var tenantCnpj = activation.TenantCnpj ?? string.Empty;
            var prices = await RunExistingModuleAsync(ProdutosPrecosTable, () => SyncProdutosPrecosAsync(tenantCnpj, cancellationToken), cancellationToken);
            var promotions = await RunExistingModuleAsync("promocoes", () => _promotionsSync.SyncPromocoesAsync(tenantCnpj, cancellationToken), cancellationToken);
            return [prices, promotions];
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Checks cancellation before calling the module, then catches every exception,
    /// OperationCanceledException included, logs it, and returns a failed result with 0 records.
    /// After a cancellation, each remaining module in RunAllAsync therefore adds its own failed
    /// result instead of the call throwing.
    /// </summary>
    private async Task<SyncModuleResult> RunExistingModuleAsync(
        string module,
        Func<Task<int>> sync,
        CancellationToken cancellationToken,
        string labelSuffix = "")
    {
        var moduleLabel = string.IsNullOrWhiteSpace(labelSuffix) ? module : module + labelSuffix;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var records = await sync();
            return new SyncModuleResult(moduleLabel, module, records, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Module}: falha na sincronizacao ascendente.", moduleLabel);
            return new SyncModuleResult(moduleLabel, module, 0, false, ex.Message);
        }
    }

    /// <summary>
    /// Builds the tenant list: the primary CNPJ first if it has 14 digits, then each 14-digit entry
    /// of TenantCnpjs, without duplicates. If none is valid, the raw TenantCnpj is used as is.
    /// Failing that, a single empty string is used, so the caller's loop always runs at least once.
    /// </summary>
    private static IReadOnlyList<string> ResolveActivationTenantCnpjs(EngineActivationState activation)
    {
        var values = new List<string>();

        var primary = OnlyDigits(activation.TenantCnpj);
        if (primary.Length == 14)
            values.Add(primary);

        foreach (var value in activation.TenantCnpjs ?? [])
        {
            var cnpj = OnlyDigits(value);
            if (cnpj.Length == 14 && !values.Contains(cnpj))
                values.Add(cnpj);
        }

        if (values.Count == 0 && !string.IsNullOrWhiteSpace(activation.TenantCnpj))
            values.Add(activation.TenantCnpj!);

        if (values.Count == 0)
            values.Add(string.Empty);

        return values;
    }

    /// <summary>
    /// Null reads as empty; every non-digit character is dropped.
    /// </summary>
    private static string OnlyDigits(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Batch-level loop: fetch a batch, apply it as a whole, confirm the returned confirmations,
    /// and add data.confirmed (or the confirmation count) to the total. A refused fetch or a
    /// refused confirm returns a failed result carrying the total so far; it never throws. Example,
    /// with a batch size of 5000 and 3 rounds: 12000 pending gives 5000, 5000, then 2000, and that
    /// short batch ends the loop. 20000 pending stops after 15000, and the rest waits for the next
    /// cycle.
    /// </summary>
    private async Task<SyncModuleResult> RunUpModuleAsync(
        string module,
        Func<IReadOnlyList<Dictionary<string, object?>>, string, CancellationToken, Task<IReadOnlyList<Dictionary<string, object?>>>> apply,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        var totalConfirmed = 0;
        var rounds = 0;
        var batchSize = SyncUpBatchSize(_options);
        var maxRounds = SyncUpMaxRoundsPerCycle(_options);

        while (rounds < maxRounds)
        {
            rounds++;
            var upResponse = await _remoteEngine.SyncUpAsync(module, batchSize, tenantCnpj, cancellationToken);
            if (!IsSuccess(upResponse))
            {
                return new SyncModuleResult(module, module, totalConfirmed, false, ExtractError(upResponse));
            }

            var records = ExtractRecords(upResponse);
            if (records.Count == 0)
            {
                return new SyncModuleResult(module, module, totalConfirmed, true);
            }

            var confirmations = await apply(records, tenantCnpj, cancellationToken);
            // A batch with no confirmations would be fetched again on the next round, so the loop
            // stops here, still counted as a success.
            if (confirmations.Count == 0)
            {
                _logger.LogWarning(
                    "{Module}: nenhum registro aplicado neste lote. Interrompendo para evitar loop infinito.",
                    module);
                return new SyncModuleResult(module, module, totalConfirmed, true);
            }

            var confirmResponse = await _remoteEngine.ConfirmAsync(module, confirmations, tenantCnpj, cancellationToken);
            if (!IsSuccess(confirmResponse))
            {
                return new SyncModuleResult(module, module, totalConfirmed, false, ExtractError(confirmResponse));
            }

            var confirmed = ExtractConfirmed(confirmResponse, confirmations.Count);
            totalConfirmed += confirmed;
            _logger.LogInformation("{Module}: {Confirmed} registro(s) confirmados no lote.", module, confirmed);

            // Em cargas iniciais grandes, realizar rounds enquanto houver pendencias.
            if (confirmed == 0 || records.Count < batchSize)
            {
                // Se nao confirmou nada ou o lote veio incompleto, lote acabou.
                return new SyncModuleResult(module, module, totalConfirmed, true);
            }
        }

        _logger.LogInformation(
            "{Module}: limite de {Rounds} round(s) ascendente(s) atingido neste ciclo; continuara no proximo ciclo.",
            module, maxRounds);
        return new SyncModuleResult(module, module, totalConfirmed, true);
    }

    /// <summary>
    /// Accepts data either as a JsonElement object or as a Dictionary whose records value is a
    /// JsonElement array. Any other shape gives an empty list, which callers treat as the end of
    /// the work. The records are deserialized as Dictionary&lt;string, object?&gt;, so
    /// System.Text.Json leaves every field as a JsonElement; this is why ReadValue and ReadText
    /// handle JsonElement.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> ExtractRecords(Dictionary<string, object?> response)
    {
        if (response == null || !response.TryGetValue("data", out var dataObj) || dataObj == null)
            return Array.Empty<Dictionary<string, object?>>();

        // Primeiro tenta como JsonElement nativo (quando vem de RemoteEngineClient como dictionary de JsonElement)
        if (dataObj is JsonElement dataElement &&
            dataElement.ValueKind == JsonValueKind.Object &&
            dataElement.TryGetProperty("records", out var recList) &&
            recList.ValueKind == JsonValueKind.Array)
        {
            return JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(recList.GetRawText()) 
                ?? new List<Dictionary<string, object?>>();
        }

        // Fallback: tenta como Dictionary ou JsonElement para outros formatos
        if (dataObj is Dictionary<string, object?> dataObjDict && 
            dataObjDict.TryGetValue("records", out var recValue))
        {
            if (recValue is JsonElement elem && elem.ValueKind == JsonValueKind.Array)
            {
                return JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(elem.GetRawText())
                    ?? new List<Dictionary<string, object?>>();
            }
        }

        return Array.Empty<Dictionary<string, object?>>();
    }

    /// <summary>
    /// Only a JsonElement data object with an int "confirmed" field is read; any other shape
    /// returns the fallback, which RunUpModuleAsync sets to the number of confirmations it sent.
    /// </summary>
    private static int ExtractConfirmed(Dictionary<string, object?> response, int fallback)
    {
        if (response == null || !response.TryGetValue("data", out var dataObj) || dataObj == null)
            return fallback;

        if (dataObj is JsonElement dataElement &&
            dataElement.ValueKind == JsonValueKind.Object &&
            dataElement.TryGetProperty("confirmed", out var confValue) &&
            confValue.TryGetInt32(out var conf))
        {
            return conf;
        }

        return fallback;
    }

    /// <summary>
    /// A missing key or a null value means failure. A JSON string "true" also counts as success,
    /// because JsonElement.ToString returns the bare string value and bool.TryParse ignores case.
    /// </summary>
    internal static bool IsSuccess(Dictionary<string, object?>? response)
    {
        if (response == null || !response.TryGetValue("success", out var value))
            return false;

        return value switch
        {
            bool flag => flag,
            JsonElement { ValueKind: JsonValueKind.True } => true,
            JsonElement { ValueKind: JsonValueKind.False } => false,
            _ => bool.TryParse(value?.ToString(), out var parsed) && parsed
        };
    }

    /// <summary>
    /// Returns a fixed message for a null response, and null when the error key is missing or null.
    /// A JsonElement error comes back as its string value, or as raw JSON text when it is an
    /// object.
    /// </summary>
    private static string? ExtractError(Dictionary<string, object?> response)
    {
        if (response == null)
            return "RemoteEngine nao retornou resposta.";

        if (!response.TryGetValue("error", out var errorValue) || errorValue == null)
            return null;

        if (errorValue is JsonElement jsonElement)
        {
            return jsonElement.ToString();
        }

        return errorValue.ToString();
    }

    /// <summary>
    /// A missing or null key yields default(T). A JsonElement is deserialized into T. Other values
    /// go through Convert.ChangeType to T, or to the underlying type when T is nullable, and that
    /// throws for values that can't convert.
    /// </summary>
    private static T? ReadValue<T>(Dictionary<string, object?> record, string key)
    {
        if (!record.TryGetValue(key, out var value) || value == null)
            return default;

        if (value is JsonElement json)
            return JsonSerializer.Deserialize<T>(json.GetRawText());

        return (T?)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    /// <summary>
    /// Trims the text; empty or whitespace-only values become null.
    /// </summary>
    private static string? ReadText(Dictionary<string, object?> record, string key)
    {
        if (!record.TryGetValue(key, out var value) || value == null)
            return null;

        var text = value is JsonElement jsonElement ? jsonElement.ToString() : value.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// The batch size never goes below 5000: a BatchSize of 1000 gives 5000, and 8000 stays 8000.
    /// The short-batch test in both loops compares against this value.
    /// </summary>
    internal static int SyncUpBatchSize(EngineOptions options) => Math.Max(5000, options.BatchSize);

    /// <summary>
    /// Clamped so that at least one round always runs.
    /// </summary>
    internal static int SyncUpMaxRoundsPerCycle(EngineOptions options) => Math.Max(1, options.SyncUpMaxRoundsPerCycle);

    /// <summary>
    /// The customer modules apply one record at a time through DrainUpAsync, so their failures are
    /// thrown and become failed results in RunExistingModuleAsync.
    /// </summary>
    public Task<int> SyncClientesAsync(string tenantCnpj, CancellationToken cancellationToken) =>
        RunRecordModuleAsync("clientes", tenantCnpj, ApplyCustomerAsync, cancellationToken);

    public Task<int> SyncClientesEnderecosAsync(string tenantCnpj, CancellationToken cancellationToken) =>
        RunRecordModuleAsync("clientes_enderecos", tenantCnpj, UpsertRemoteCustomerAddressAsync!, cancellationToken);

    public Task<int> SyncClientesTelefonesAsync(string tenantCnpj, CancellationToken cancellationToken) =>
        RunRecordModuleAsync("clientes_telefones", tenantCnpj, ApplyCustomerPhoneToGestoresAsync!, cancellationToken);

    public Task<int> SyncClientesEmailsAsync(string tenantCnpj, CancellationToken cancellationToken) =>
        RunRecordModuleAsync("clientes_emails", tenantCnpj, ApplyCustomerEmailAsync, cancellationToken);

    /// <summary>
    /// The ! on apply only silences the nullable mismatch between Task&lt;Dictionary&gt; and
    /// Task&lt;Dictionary?&gt;; it has no effect at run time.
    /// </summary>
    private Task<int> RunRecordModuleAsync(
        string table,
        string tenantCnpj,
        Func<Dictionary<string, object?>, CancellationToken, Task<Dictionary<string, object?>>> apply,
        CancellationToken cancellationToken) =>
        DrainUpAsync(_remoteEngine, _logger, _options, table, tenantCnpj, apply!, cancellationToken);

    /// <summary>
    /// The customer modules' loop, which the order and promotion modules run too.
    /// </summary>
    internal static async Task<int> DrainUpAsync(
        RemoteEngineClient remoteEngine,
        ILogger logger,
        EngineOptions options,
        string table,
        string tenantCnpj,
        Func<Dictionary<string, object?>, CancellationToken, Task<Dictionary<string, object?>?>> apply,
        CancellationToken cancellationToken)
    {
        // Unlike RunUpModuleAsync, this loop throws on every failure: a refused fetch, a batch
        // where no record applied, a refused confirm, or a confirm count of 0. It returns the
        // total on an empty batch, on a short batch, or when the round limit or a cancellation
        // ends the loop.
        var totalConfirmed = 0;
        var rounds = 0;
        var batchSize = SyncUpBatchSize(options);
        var maxRounds = SyncUpMaxRoundsPerCycle(options);

        // Cancellation seen here ends the loop quietly with the partial total; cancellation inside
        // the record loop throws instead.
        while (!cancellationToken.IsCancellationRequested && rounds < maxRounds)
        {
            rounds++;
            var up = await remoteEngine.SyncUpAsync(table, batchSize, tenantCnpj, cancellationToken);
            var batch = ParseSyncUpResult(up);
            if (!batch.Success)
            {
                logger.LogWarning("{Table}: RemoteEngine recusou sync/up.", table);
                throw new InvalidOperationException($"{table}: RemoteEngine recusou sync/up.");
            }
            if (batch.Records.Count == 0) return totalConfirmed;

            var confirmedRecords = new List<Dictionary<string, object?>>();
            foreach (var record in batch.Records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The apply callback returns the record to confirm, or null to leave that record
                // out of the confirmation.
                var confirmed = await apply(record, cancellationToken);
                if (confirmed != null) confirmedRecords.Add(confirmed);
            }

            if (confirmedRecords.Count == 0)
            {
                var message = $"{table}: nenhum registro aplicado com sucesso no lote; interrompendo para evitar loop.";
                logger.LogWarning("{Table}: nenhum registro aplicado com sucesso no lote; interrompendo para evitar loop.", table);
                throw new InvalidOperationException(message);
            }
            var confirm = await remoteEngine.ConfirmAsync(table, confirmedRecords, tenantCnpj, cancellationToken);
            // A null confirm response is replaced by an empty collection, and a missing flag
            // defaults to false, so both count as a failed confirm.
            if (!(ReadCustomerBool(confirm ?? [], "success") ?? false))
            {
                // When no error text can be read, the exception message falls back to "falha sem
                // detalhe".
                var error = ReadCustomerValue(confirm ?? [], "error", "message")?.ToString();
                logger.LogError("{Table}: erro ao confirmar lote no RemoteEngine: {Error}.", table, error);
                throw new InvalidOperationException($"{table}: erro ao confirmar lote no RemoteEngine: {error ?? "falha sem detalhe"}.");
            }

            var confirmedCount = ExtractCustomerConfirmed(confirm);
            totalConfirmed += confirmedCount;

            if (confirmedCount == 0)
            {
                var message = $"{table}: confirmacao retornou 0 registro(s); interrompendo para evitar loop.";
                logger.LogWarning("{Table}: confirmacao retornou 0 registro(s); interrompendo para evitar loop.", table);
                throw new InvalidOperationException(message);
            }

            // Se o lote recebido pelo RemoteEngine (/sync/up) veio menor que o limite de blocos, acabou na fonte.
            // Caso contrario, continua lendo imediatamente (Drain) ate zerar no RemoteEngine.
            if (batch.Records.Count < batchSize) return totalConfirmed;
        }
        // The loop ends here either through cancellation or through the round limit; the log line
        // appears only when the limit was reached, and the partial total is returned without
        // throwing.
        if (rounds >= maxRounds)
            logger.LogInformation("{Table}: limite de {Rounds} round(s) ascendente(s) atingido neste ciclo; continuara no proximo ciclo.", table, maxRounds);

        return totalConfirmed;
    }
}
