/*
 * Maps each known table name to its code column, offered through a try-style lookup and as a
 * read-only view of the whole map.
 */
namespace Core.Domain.Gestores;

public static class GestoresSequenceColumns
{
    /// <summary>
    /// Keys compare case-insensitively with ordinal rules, so "EST_PRODUTO" and "est_produto" find
    /// the same entry; the map holds 24 tables.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CodeColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["est_produto"] = "cod_produto",
        ["est_produto_foto"] = "cod_foto",
        ["est_grupo"] = "cod_grupo",
        ["est_subgrupo"] = "cod_subgrupo",
        ["est_marca"] = "cod_marca",
        ["est_produto_preco"] = "cod_pr_preco",
        ["est_estoque"] = "cod_estoque",
        ["est_produto_mult_unid"] = "cod_mult",
        ["cad_unidade"] = "cod_unidade",
        ["cal_icms"] = "cod_calc_icms",
        ["cal_icms_uf"] = "cod_calc_uf",
        ["calc_icms_ecf"] = "cod_calc_ecf",
        ["fis_figura"] = "cod_figura",
        ["cal_ibs_cbs"] = "cod_calc_ibs_cbs",
        ["cal_ibs_cbs_nfe"] = "cod_ibs_cbs_nfe",
        ["cal_ibs_cbs_nfce"] = "cod_ibs_cbs_nfce",
        ["pes_pessoa"] = "cod_pessoa",
        ["pes_documento"] = "cod_pes_doc",
        ["pes_endereco"] = "cod_pes_end",
        ["pes_telefone"] = "cod_tel_pes",
        ["ctp_documento"] = "cod_pagar",
        ["ctp_custo_rateio"] = "id_custo_rateio",
        ["crb_documento"] = "cod_receber",
        ["crb_custo_rateio"] = "id_rb_custo"
    };

    /// <summary>
    /// On a miss this returns false and leaves codeColumn null; the ! only silences the nullable
    /// warning. A null table throws ArgumentNullException from the dictionary.
    /// </summary>
    public static bool TryGetCodeColumn(string table, out string codeColumn) => CodeColumns.TryGetValue(table, out codeColumn!);
    /// <summary>
    /// Returns the same dictionary instance, so lookups made through it stay case-insensitive.
    /// </summary>
    public static IReadOnlyDictionary<string, string> All => CodeColumns;
}
