/*
 * Named lists of the tables that each registration or import operation requires, and ForImportKind
 * picks a list from an import kind string; every table named here has an entry in
 * GestoresSequenceColumns.
 */
namespace Core.Domain.Gestores;

public static class GestoresSequenceTables
{
    /// <summary>
    /// Registration also needs the photo and fiscal tables, so ProductImportRequired is a strict
    /// subset of this list.
    /// </summary>
    public static readonly IReadOnlyList<string> ProductRegistrationRequired =
    [
        "est_produto", "est_produto_foto", "est_grupo", "est_subgrupo", "est_marca",
        "est_produto_preco", "est_estoque", "cad_unidade", "cal_icms", "cal_icms_uf",
        "calc_icms_ecf", "fis_figura", "cal_ibs_cbs", "cal_ibs_cbs_nfe", "cal_ibs_cbs_nfce"
    ];

    public static readonly IReadOnlyList<string> ProductImportRequired =
    [
        "est_produto", "est_grupo", "est_subgrupo", "est_marca", "est_produto_preco",
        "est_estoque", "cad_unidade"
    ];

    public static readonly IReadOnlyList<string> ProductPackagesImportRequired =
    [
        "est_produto_mult_unid", "cad_unidade"
    ];

    public static readonly IReadOnlyList<string> PeopleImportRequired =
    [
        "pes_pessoa", "pes_documento", "pes_endereco", "pes_telefone"
    ];

    public static readonly IReadOnlyList<string> PayablesImportRequired =
    [
        "ctp_documento", "ctp_custo_rateio"
    ];

    public static readonly IReadOnlyList<string> ReceivablesImportRequired =
    [
        "crb_documento", "crb_custo_rateio"
    ];

    /// <summary>
    /// Matching ignores case, so "Products" and "PRODUCTS" both return ProductImportRequired, and
    /// customers and suppliers share the people tables. An unknown kind yields an empty list rather
    /// than an error, while a null kind throws on ToLowerInvariant.
    /// </summary>
    public static IReadOnlyList<string> ForImportKind(string kind) => kind.ToLowerInvariant() switch
    {
        "products" => ProductImportRequired,
        "customers" or "suppliers" => PeopleImportRequired,
        "payables" => PayablesImportRequired,
        "receivables" => ReceivablesImportRequired,
        "productpackages" => ProductPackagesImportRequired,
        _ => Array.Empty<string>()
    };
}
