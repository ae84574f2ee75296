/*
 * Runs a stored Gestores report for one branch and returns its rows as text. The branch code comes
 * from the request, or else from a lookup by the store CNPJ. A custom report definition, when one
 * resolves, is answered on its own path. Otherwise the report's metadata row and filters are
 * loaded, the SQL is composed, and it runs inside a read-only transaction capped at 500 rows. The
 * result keeps the column order, the numeric columns and the stored report file.
 */
using System.Globalization;
using System.Net.Mail;
using System.Net.Http.Json;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using Npgsql;

namespace VelsaNia;

public sealed partial class ReportWorker : BackgroundService
{
    private async Task<ReportQueryResult> QueryReportAsync(ReportJob request, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(BuildGestoresConnectionString());
        await connection.OpenAsync(cancellationToken);
        // A null, zero or negative CodFilial falls through to the CNPJ lookup.
        var codFilial = request.CodFilial is > 0
            ? request.CodFilial.Value
            : await ResolveCodFilialByStoreCnpjAsync(connection, request.StoreCnpj, cancellationToken);

        // A resolved custom definition wins, and tab_relatorio is never read for it.
        if (TryResolveCustomReport(request, out var definition))
        {
            return await QueryCustomReportAsync(connection, definition, request.Filters, codFilial, cancellationToken);
        }

        byte[]? reportFile = null;
        ReportMetadata metadata;
        // Only active rows that have a report file qualify. A null parameter disables its filter.
        // Sorting on the boolean descending puts the branch's own row ahead of shared ones, then
        // the lowest cod_rel. For example, for branch 5 a shared row from branch 1 is used only
        // when branch 5 has none.
        await using (var metadataCommand = new NpgsqlCommand(
                         """
                         select id_rel, cod_rel, cod_filial, desc_rel, sql_rel, tela,
                                group_by, condicao_padrao, ordem_secundaria, report_arquivo
                         from tab_relatorio
                         where sit = 'A'
                           and report_arquivo is not null
                           and (@id_rel is null or id_rel::text = @id_rel)
                           and (@cod_rel is null or cod_rel = @cod_rel)
                           and (cod_filial = @cod_filial or coalesce(compartilha_dados, 'N') = 'S')
                         order by cod_filial = @cod_filial desc, cod_rel
                         limit 1
                         """,
                         connection))
        {
            // DBNull makes "@id_rel is null" true, so any id matches. Otherwise the id is compared
            // as text.
            metadataCommand.Parameters.AddWithValue("id_rel", (object?)request.ReportId ?? DBNull.Value);
            metadataCommand.Parameters.AddWithValue("cod_rel", (object?)request.ReportCode ?? DBNull.Value);
            metadataCommand.Parameters.AddWithValue("cod_filial", codFilial);

            await using var metadataReader = await metadataCommand.ExecuteReaderAsync(cancellationToken);
            if (!await metadataReader.ReadAsync(cancellationToken))
            {
                throw new InvalidOperationException("Relatorio Gestores nao encontrado para a filial selecionada.");
            }

            // This is null when the column does not hold a byte array.
            reportFile = metadataReader["report_arquivo"] as byte[];
            // Filters start empty because this reader still holds the connection. Npgsql allows
            // only one active command per connection, so the filters are queried after this block
            // disposes the reader.
            metadata = new ReportMetadata(
                Convert.ToInt32(metadataReader["id_rel"], CultureInfo.InvariantCulture),
                Convert.ToInt32(metadataReader["cod_rel"], CultureInfo.InvariantCulture),
                ReadString(metadataReader, "desc_rel"),
                ReadSql(metadataReader, "sql_rel"),
                ReadString(metadataReader, "group_by"),
                ReadString(metadataReader, "condicao_padrao"),
                ReadString(metadataReader, "ordem_secundaria"),
                Array.Empty<ReportFilterMetadata>());
        }

        // This copies the record with only Filters replaced.
        metadata = metadata with
        {
            Filters = await QueryReportFiltersAsync(connection, metadata.Id, cancellationToken)
        };
        var plan = ComposeReportSql(metadata, request.Filters, codFilial);

        var rows = new List<IReadOnlyDictionary<string, string>>();
        var columns = new List<string>();
        var numericColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The transaction scopes "set local" and makes the report SQL unable to write. The server
        // cancels statements after 120 seconds.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using (var modeCommand = new NpgsqlCommand(
                         "set transaction read only; set local statement_timeout = '120s';",
                         connection,
                         transaction))
        {
            await modeCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // Wrapping the composed SQL as a subquery applies the row limit whatever ordering or limit
        // it has itself.
        await using (var queryCommand = new NpgsqlCommand(
                         $"select * from ({plan.Sql}) relatorio_portal limit @__limit",
                         connection,
                         transaction))
        {
            // This is set above the 120-second server timeout, so the server-side cancel normally
            // fires first.
            queryCommand.CommandTimeout = 130;
            foreach (var parameter in plan.Parameters)
            {
                queryCommand.Parameters.AddWithValue(parameter.Name, parameter.Value);
            }

            queryCommand.Parameters.AddWithValue("__limit", 500);

            await using var reader = await queryCommand.ExecuteReaderAsync(cancellationToken);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                columns.Add(reader.GetName(index));
                // The TypeCode range SByte through Decimal covers the integer, floating-point and
                // decimal types.
                if (Type.GetTypeCode(reader.GetFieldType(index)) is >= TypeCode.SByte and <= TypeCode.Decimal)
                {
                    numericColumns.Add(reader.GetName(index));
                }
            }

            while (await reader.ReadAsync(cancellationToken))
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var column in columns)
                {
                    var ordinal = reader.GetOrdinal(column);
                    // A database null becomes an empty string, and any other value is formatted as
                    // text.
                    row[column] = reader.IsDBNull(ordinal) ? string.Empty : FormatReportValue(reader.GetValue(ordinal));
                }
                rows.Add(row);
            }
        }

        // Committing ends the read-only transaction. Nothing was written.
        await transaction.CommitAsync(cancellationToken);
        return new ReportQueryResult(
            codFilial,
            metadata.Code,
            metadata.Title,
            plan.DisplayFilters,
            columns,
            rows,
            numericColumns,
            reportFile);
    }
}
