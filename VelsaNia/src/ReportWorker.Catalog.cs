/*
 * Builds a snapshot of the active report catalog for one branch code, ready for display. One
 * Npgsql connection is opened and the branch code is resolved. Report rows are loaded into a
 * dictionary keyed by id_rel, and filter rows are then attached to those reports. Each filter's
 * option list is filled from stored options or from lookup options. Custom report items are then
 * appended, and the whole set is grouped by group code and sorted before being returned as an
 * anonymous object with totals.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Npgsql;

namespace VelsaNia;

public sealed partial class ReportWorker : BackgroundService
{
    private async Task<object?> RefreshReportCatalogSnapshotAsync(ReportJob request, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(BuildGestoresConnectionString());
        await connection.OpenAsync(cancellationToken);

        // A positive CodFilial in the request is used as is. A null, zero or negative value falls
        // back to resolving the branch from the store CNPJ on the same connection.
        var codFilial = request.CodFilial is > 0
            ? request.CodFilial.Value
            : await ResolveCodFilialByStoreCnpjAsync(connection, request.StoreCnpj, cancellationToken);

        // Keyed by id_rel so filter rows can be attached to their report later. A repeated id
        // would overwrite the earlier entry.
        var reports = new Dictionary<int, ReportCatalogItem>();

        // Each command and reader is disposed before the next query runs, because an Npgsql
        // connection allows only one open reader at a time.
        await using (var command = new NpgsqlCommand(
@"select r.id_rel, r.cod_rel, r.cod_filial, r.desc_rel, r.report_nome, r.tela,
       r.favorito, r.compartilha_dados, r.mestre_detalhe,
       coalesce(r.data_al, r.data_in) as updated_at,
       exists(select 1 from tab_relatorio_detalhe d where d.id_rel = r.id_rel) as has_detail
from tab_relatorio r
where r.sit = 'A'
  and r.report_arquivo is not null
  and (r.cod_filial = @cod_filial or coalesce(r.compartilha_dados, 'N') = 'S')
order by coalesce(nullif(trim(r.tela), ''), 'GERAL'), r.desc_rel, r.cod_rel", connection))
        {
            // Both queries use the same branch predicate, so filters are loaded for exactly the
            // reports kept here: the branch's own plus any shared with 'S'.
            command.Parameters.AddWithValue("cod_filial", codFilial);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var id = Convert.ToInt32(reader["id_rel"], CultureInfo.InvariantCulture);
                var rawGroupCode = ReadString(reader, "tela");
                // A blank tela becomes the "GERAL" group code, matching the SQL ordering.
                // GroupName is still derived from the raw value.
                reports[id] = new ReportCatalogItem(
                    Id: id.ToString(CultureInfo.InvariantCulture),
                    CodRel: Convert.ToInt32(reader["cod_rel"], CultureInfo.InvariantCulture),
                    CodFilial: Convert.ToInt32(reader["cod_filial"], CultureInfo.InvariantCulture),
                    Title: ReadString(reader, "desc_rel"),
                    ReportName: ReadString(reader, "report_nome"),
                    GroupCode: string.IsNullOrWhiteSpace(rawGroupCode) ? "GERAL" : rawGroupCode,
                    GroupName: FriendlyGroupName(rawGroupCode),
                    Favorite: IsYes(ReadString(reader, "favorito")),
                    Compartilha: IsYes(ReadString(reader, "compartilha_dados")),
                    MestreDetalhe: IsYes(ReadString(reader, "mestre_detalhe")),
                    UpdatedAt: reader["updated_at"],
                    HasDetail: reader["has_detail"] is true,
                    Filters: new List<ReportCatalogFilter>());
            }
        }

        // Ordem is text. Purely numeric values sort numerically, so "2" comes before "10", and
        // non-numeric or blank values sort last. Ties are broken by cod_rel_fil.
        await using (var command = new NpgsqlCommand(
@"select f.id_rel, f.id_rel_fil, f.cod_rel_fil, f.desc_filtro, f.nome, f.origin,
       f.tipo, f.valor_padrao, f.obrigatorio, f.imprimir, f.ordem
from tab_relatorio_filtro f
join tab_relatorio r on r.id_rel = f.id_rel
where r.sit = 'A'
  and r.report_arquivo is not null
  and (r.cod_filial = @cod_filial or coalesce(r.compartilha_dados, 'N') = 'S')
order by f.id_rel,
         case when nullif(trim(f.ordem), '') ~ '^[0-9]+$' then trim(f.ordem)::integer end nulls last,
         f.cod_rel_fil", connection))
        {
            command.Parameters.AddWithValue("cod_filial", codFilial);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var id = Convert.ToInt32(reader["id_rel"], CultureInfo.InvariantCulture);
                // Filter rows whose report is not in the dictionary are skipped rather than
                // failing.
                if (!reports.TryGetValue(id, out var report))
                {
                    continue;
                }

                // Filters are appended in query order, so each list keeps the SQL ordering.
                // Options start empty and are filled below.
                report.Filters.Add(new ReportCatalogFilter(
                    Id: Convert.ToInt32(reader["id_rel_fil"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                    Description: ReadString(reader, "desc_filtro"),
                    Name: ReadString(reader, "nome"),
                    Origin: ReadString(reader, "origin"),
                    Type: ReadString(reader, "tipo"),
                    DefaultValue: ReadString(reader, "valor_padrao"),
                    Required: IsYes(ReadString(reader, "obrigatorio")),
                    Printable: IsYes(ReadString(reader, "imprimir")),
                    Order: ReadString(reader, "ordem"),
                    LookupKind: LookupKindFor(ReadString(reader, "nome")),
                    Options: Array.Empty<ReportLookupOption>()));
            }
        }

        // Options are fetched once for every filter id across all reports. This avoids a query per
        // filter.
        var storedFilterOptions = await QueryStoredFilterOptionsAsync(
            connection,
            reports.Values.SelectMany(report => report.Filters).Select(filter => filter.Id),
            cancellationToken);
        // Lookup kinds are deduplicated case-insensitively, so each kind is requested only once.
        var lookupOptions = await QueryLookupOptionsAsync(
            connection,
            codFilial,
            reports.Values.SelectMany(report => report.Filters).Select(filter => filter.LookupKind).Distinct(StringComparer.OrdinalIgnoreCase),
            cancellationToken);

        foreach (var report in reports.Values)
        {
            for (var i = 0; i < report.Filters.Count; i++)
            {
                var filter = report.Filters[i];
                // Stored options for a specific filter take precedence over options shared by
                // lookup kind. A filter with neither keeps its empty array.
                if (storedFilterOptions.TryGetValue(filter.Id, out var storedOptions))
                {
                    // The with expression yields a new filter instance, so it is written back into
                    // the list slot.
                    report.Filters[i] = filter with { Options = storedOptions };
                }
                else if (!string.IsNullOrWhiteSpace(filter.LookupKind) &&
                         lookupOptions.TryGetValue(filter.LookupKind, out var options))
                {
                    report.Filters[i] = filter with { Options = options };
                }
            }
        }

        // Custom items are appended after option filling, so the loop above never touches their
        // filters.
        var allReports = reports.Values.Concat(BuildCustomReportItems()).ToArray();
        // Grouping ignores case, so codes differing only in case merge, and the group name comes
        // from the group's first item. Reports are ordered by title and groups by name, both
        // case-insensitively in the current culture.
        var groups = allReports
            .GroupBy(report => report.GroupCode, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                code = group.Key,
                name = group.First().GroupName,
                reports = group.OrderBy(report => report.Title, StringComparer.CurrentCultureIgnoreCase).ToArray()
            })
            .OrderBy(group => group.name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        return new
        {
            codFilial,
            generatedAt = DateTimeOffset.UtcNow,
            totalGroups = groups.Length,
            totalReports = allReports.Length,
            groups
        };
    }
}
