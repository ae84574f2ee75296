/*
 * Validates one branch-day snapshot of four sales and outbound-invoice tables, turns it into a
 * canonical JSON document and hashes it. Normalize checks the table set, row limits, branch, keys,
 * dates, header-item links and fiscal-key uniqueness, then returns the tables sorted by name with
 * rows sorted by key and trimmed to allow-listed fields. Hash re-serializes any element with
 * ordinally sorted properties and uniform number text before SHA-256. ValidateWireRows applies the
 * same field allow-list to incoming rows.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
namespace Garrobex.Integrity;
/// <summary>Deterministic integrity contract.</summary>
public static class IntegrityContract
{
    public const string Version = "gestores-smart-v1";
    /// <summary>
    /// MaxRows limits each table and also the sum of all four tables.
    /// </summary>
    public const int MaxRows = 100_000, ChunkSize = 500;
    /// <summary>
    /// Field allow-list: Normalize drops other properties and ValidateWireRows rejects them.
    /// </summary>
    private static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
    {"cod_filial","id_venda_gestores","id_vd_prod_gestores","id_nota_saida_gestores","id_ns_itens_gestores","id_produto_gestores","data","data_emissao","hora","numero","modelo","serie","chave","cfop","situacao","situacao_xml","total","tot_total_nota","subtotal","valor_total","desconto","acrescimo","quantidade","p_custo","preco_custo","preco_custo_medio"};
    /// <summary>
    /// Each required table mapped to its key column, which must be a positive, unique integer.
    /// </summary>
    public static readonly IReadOnlyDictionary<string,string> Keys = new Dictionary<string,string>
    {["app_vendas"]="id_venda_gestores",["app_vendas_itens"]="id_vd_prod_gestores",["app_nota_saida"]="id_nota_saida_gestores",["app_nota_saida_itens"]="id_ns_itens_gestores"};
    public static string Hash(JsonElement value)
    { using var ms = new MemoryStream(); using(var writer = new Utf8JsonWriter(ms)) Write(writer,value); return Convert.ToHexStringLower(SHA256.HashData(ms.ToArray()));}
    private static void Write(Utf8JsonWriter writer, JsonElement value)
    { switch(value.ValueKind){case JsonValueKind.Object:writer.WriteStartObject();var props=value.EnumerateObject().OrderBy(p=>p.Name,StringComparer.Ordinal).ToArray();if(props.Select(p=>p.Name).Distinct(StringComparer.Ordinal).Count()!=props.Length)throw new InvalidDataException("Duplicate JSON property.");foreach(var p in props){writer.WritePropertyName(p.Name);Write(writer,p.Value);}writer.WriteEndObject();break;
      case JsonValueKind.Array:writer.WriteStartArray();foreach(var v in value.EnumerateArray())Write(writer,v);writer.WriteEndArray();break;
      // Numbers go through decimal and G29, so 2.50 and 2.5 both become "2.5". Values outside
      // decimal range throw.
      case JsonValueKind.Number:writer.WriteRawValue(value.GetDecimal().ToString("G29",CultureInfo.InvariantCulture),skipInputValidation:false);break;
      // Strings, booleans and null are copied unchanged.
      default:value.WriteTo(writer);break;}}
    public static JsonElement Normalize(IReadOnlyDictionary<string,JsonElement> tables,int branch,DateOnly day)
    { if(tables.Count!=Keys.Count||Keys.Keys.Any(k=>!tables.ContainsKey(k))) throw new InvalidDataException("All four source tables are required, including empty arrays.");
      // The total is checked first: four tables of 30,000 rows fail here even though each is under
      // the per-table limit.
      if(tables.Values.Sum(v=>v.GetArrayLength())>MaxRows) throw new InvalidDataException("Daily partition exceeds total row limit.");
      var result=new SortedDictionary<string,JsonElement[]>();
      foreach(var (table,key) in Keys)
      { var source=tables[table]; if(source.ValueKind!=JsonValueKind.Array) throw new InvalidDataException("Source table must be an array."); var rows=source.EnumerateArray().ToArray();
        if(rows.Length>MaxRows) throw new InvalidDataException("Daily partition exceeds row limit.");
        // Every row needs an integer cod_filial equal to the requested branch.
        if(rows.Any(r=>r.GetProperty("cod_filial").GetInt32()!=branch)) throw new InvalidDataException("Branch mismatch.");
        var ids=rows.Select(r=>r.GetProperty(key).GetInt64()).ToArray();
        if(ids.Any(id=>id<=0)||ids.Distinct().Count()!=rows.Length) throw new InvalidDataException("Invalid or duplicate source key.");
        // Only header tables carry a date, and only its first ten characters are parsed, so a time
        // suffix is ignored.
        if(table=="app_vendas"||table=="app_nota_saida") foreach(var r in rows){var date=r.GetProperty(table=="app_vendas"?"data":"data_emissao");if(DateOnly.Parse(date.GetString()![..10],CultureInfo.InvariantCulture)!=day)throw new InvalidDataException("Date mismatch.");}
        // SortedDictionary keeps table names ordered, and rows are ordered by key, so equal input
        // always serializes identically.
        result[table]=rows.OrderBy(r=>r.GetProperty(key).GetInt64()).Select(r=>JsonSerializer.SerializeToElement(r.EnumerateObject().Where(p=>Fields.Contains(p.Name)).ToDictionary(p=>p.Name,p=>p.Value))).ToArray(); }
      CheckParents(result,"app_vendas","app_vendas_itens","id_venda_gestores");CheckParents(result,"app_nota_saida","app_nota_saida_itens","id_nota_saida_gestores");
      // Fiscal keys from both header tables are trimmed, and blank or non-string ones are skipped
      // before the uniqueness check.
      var physical=result["app_vendas"].Concat(result["app_nota_saida"]).Where(r=>r.TryGetProperty("chave",out var k)&&k.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(k.GetString())).Select(r=>r.GetProperty("chave").GetString()!.Trim()).ToArray();
      if(physical.Distinct(StringComparer.Ordinal).Count()!=physical.Length) throw new InvalidDataException("The same fiscal document appears more than once in the source scope.");
      return JsonSerializer.SerializeToElement(result);}
    public static void ValidateWireRows(JsonElement rows)
    { foreach(var row in rows.EnumerateArray()){ if(row.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Expected source record."); foreach(var p in row.EnumerateObject()){var valid=Fields.Contains(p.Name)&&(p.Value.ValueKind==JsonValueKind.String||p.Value.ValueKind==JsonValueKind.Number||p.Value.ValueKind==JsonValueKind.True||p.Value.ValueKind==JsonValueKind.False||p.Value.ValueKind==JsonValueKind.Null); if(!valid||(p.Value.ValueKind==JsonValueKind.String&&p.Value.GetString()!.Length>256))throw new InvalidDataException("Invalid source field.");}}
    }
    private static void CheckParents(SortedDictionary<string,JsonElement[]> tables,string headers,string items,string key)
    { var ids=tables[headers].Select(r=>r.GetProperty(key).GetInt64()).ToHashSet(); if(tables[items].Any(r=>!ids.Contains(r.GetProperty(key).GetInt64()))) throw new InvalidDataException("Item without source header.");}
}
public sealed record IntegrityManifest(string TenantCNPJ,int CodFilial,DateOnly Day,Guid Lease,string Contract,string Hash,Dictionary<string,int> Counts,DateTime SourceReadAt);
public sealed record IntegrityChunk(string TenantCNPJ,int CodFilial,DateOnly Day,Guid Lease,string Table,int Number,JsonElement Rows);
public sealed record IntegrityWork(DateOnly Day,Guid Lease);
