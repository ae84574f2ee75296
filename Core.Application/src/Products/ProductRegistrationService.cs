/*
 * Looks up products and registers them through the _gestores repository, reading settings fresh
 * from the settings store on each call. Lookups go through _mixFiscal and then attach the matching
 * _gestores record. Registration resolves the cadastro branch through _sequences and gathers
 * per-branch tax details, then hands the prepared options to _gestores. The other methods validate
 * the connection and sequences, list branches and brands, and check whether a branch's CNPJ is
 * among a user's authorized ones. Wherever a branch number is taken, 0 means the configured
 * default branch.
 */
using System.Linq;
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Gestores;
using Core.Domain.Settings;

namespace Core.Application.Products;

public sealed class ProductRegistrationService
{
    private readonly ICoreSettingsStore _settingsStore;
    private readonly IMixFiscalConsultaClient _mixFiscal;
    private readonly IGestoresSequenceService _sequences;
    private readonly IGestoresProductRepository _gestores;

    public ProductRegistrationService(ICoreSettingsStore settingsStore, IMixFiscalConsultaClient mixFiscal, IGestoresSequenceService sequences, IGestoresProductRepository gestores)
    {
        _settingsStore = settingsStore;
        _mixFiscal = mixFiscal;
        _sequences = sequences;
        _gestores = gestores;
    }

    /// <summary>
    /// Returns null when _mixFiscal finds nothing. Settings are read twice: GetCoreAsync supplies
    /// the lookup settings and GetAsync supplies the _gestores settings. In the latter the
    /// request's branch replaces the configured one unless it is 0. The product is then searched in
    /// _gestores by its barcode, or by the raw query when the barcode is blank.
    /// </summary>
    public async Task<ProductCandidate?> LookupAsync(ProductLookupRequest request, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        var product = await _mixFiscal.LookupProductAsync(settings.MixFiscal, request, cancellationToken);
        if (product is null)
        {
            return null;
        }

        try
        {
            var coreSettings = await _settingsStore.GetAsync(cancellationToken);
            var gestoresSettings = coreSettings.Gestores with
            {
                Branch = request.Branch == 0 ? coreSettings.Gestores.Branch : request.Branch
            };
            var idProduto = string.IsNullOrWhiteSpace(product.Barcode) ? request.Query : product.Barcode;
            var gestores = await _gestores.FindProductAsync(gestoresSettings, idProduto, cancellationToken);
            return product with { Gestores = gestores };
        }
        catch (Exception ex) when (IsGestoresConnectionUnavailable(ex))
        {
            return product with
            {
                Gestores = new ProductGestoresInfo
                {
                    Status = "Consulta ao Gestores sera executada pelo Core local via Remote Engine."
                }
            };
        }
    }

    /// <summary>
    /// The cadastro branch comes from _sequences for the operational branch. Both branches are
    /// written into the settings and the options before tax preparation, because
    /// PrepareSharedTaxOptionsAsync compares branch codes with CadastroBranch to pick whose taxes
    /// become the product's own. The ICMS CFOP rules are copied from the tax settings onto the
    /// options.
    /// </summary>
    public async Task<ProductRegistrationResult> RegisterAsync(ProductRegistrationOptions options, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var operationalBranch = options.Branch == 0 ? settings.Gestores.Branch : options.Branch;
        var sequence = await _sequences.ResolveCadastroBranchAsync(settings.Gestores, operationalBranch, cancellationToken);
        var unifiedFiscalCadastro = sequence.CadastroBranch;
        var gestoresSettings = settings.Gestores with
        {
            Branch = operationalBranch,
            CadastroBranch = unifiedFiscalCadastro
        };
        var preparedOptions = await PrepareSharedTaxOptionsAsync(settings, gestoresSettings, options with
        {
            Branch = operationalBranch,
            CadastroBranch = unifiedFiscalCadastro,
            IcmsCfopRules = settings.Tax.IcmsCfopRules
        }, cancellationToken);
        return await _gestores.RegisterProductAsync(gestoresSettings, preparedOptions, cancellationToken);
    }

    /// <summary>
    /// With no barcode and no query, the options are returned unchanged and no branches are listed.
    /// Otherwise each branch that has both a UF and a CNPJ is looked up in _mixFiscal under its own
    /// UF, CNPJ and code. Each such branch adds one ICMS and one IBS/CBS entry carrying that UF.
    /// Branches missing a UF or CNPJ get no entry, so three branches where one lacks a CNPJ give
    /// two entries in each list.
    /// </summary>
    private async Task<ProductRegistrationOptions> PrepareSharedTaxOptionsAsync(
        CoreSettings settings,
        GestoresSettings gestoresSettings,
        ProductRegistrationOptions options,
        CancellationToken cancellationToken)
    {
        var barcode = string.IsNullOrWhiteSpace(options.Product.Barcode) ? options.Product.Query : options.Product.Barcode;
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return options;
        }

        var branches = await _gestores.ListBranchesAsync(gestoresSettings, cancellationToken);
        var icmsDetails = new List<IcmsTaxInfo>();
        var ibsCbsDetails = new List<IbsCbsTaxInfo>();
        ProductCandidate? cadastroTaxCandidate = null;

        foreach (var branch in branches.Where(branch => !string.IsNullOrWhiteSpace(branch.Uf) && !string.IsNullOrWhiteSpace(branch.Cnpj)))
        {
            var found = false;
            try
            {
                var candidate = await _mixFiscal.LookupProductAsync(settings.MixFiscal, new ProductLookupRequest(
                    barcode,
                    branch.Uf,
                    "SNC",
                    branch.Cnpj,
                    branch.Code), cancellationToken);
                if (candidate is not null)
                {
                    var icms = candidate.Icms with { UfOrigem = branch.Uf, UfDestino = branch.Uf };
                    icmsDetails.Add(icms);
                    ibsCbsDetails.Add(WithIbsCbsUf(candidate.IbsCbs, branch.Uf));
                    found = true;
                    if (branch.Code == gestoresSettings.CadastroBranch)
                    {
                        cadastroTaxCandidate = candidate with { Icms = icms };
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }

            // Branches with no result or a failed lookup reuse the product's submitted ICMS and
            // IBS/CBS with the branch's UF. Each list therefore keeps exactly one entry per
            // eligible branch, in branch order.
            if (!found)
            {
                icmsDetails.Add(options.Product.Icms with { UfOrigem = branch.Uf, UfDestino = branch.Uf });
                ibsCbsDetails.Add(WithIbsCbsUf(options.Product.IbsCbs, branch.Uf));
            }
        }

        // Only when the cadastro branch returned a lookup result do its ICMS, IBS/CBS and CBenef
        // replace the product's own. Otherwise the product is sent as submitted.
        var preparedProduct = cadastroTaxCandidate is null
            ? options.Product
            : options.Product with
            {
                Icms = cadastroTaxCandidate.Icms,
                IbsCbs = cadastroTaxCandidate.IbsCbs,
                Cbenef = cadastroTaxCandidate.Cbenef
            };

        return options with
        {
            Product = preparedProduct,
            IcmsDetails = icmsDetails,
            IbsCbsDetails = ibsCbsDetails
        };
    }

    /// <summary>
    /// Sets the origin UF and the NF-e destination UF to the same branch UF, creating the NF-e part
    /// when it is absent. A missing NFC-e part is filled with an empty instance, so neither part is
    /// null afterwards.
    /// </summary>
    private static IbsCbsTaxInfo WithIbsCbsUf(IbsCbsTaxInfo tax, string uf)
    {
        var nfe = tax.Nfe is null
            ? new IbsCbsNfeTaxInfo { UfDestino = uf }
            : tax.Nfe with { UfDestino = uf };
        return tax with
        {
            UfOrigem = uf,
            Nfe = nfe,
            Nfce = tax.Nfce ?? new IbsCbsNfceTaxInfo()
        };
    }

    public async Task<GestoresStatus> ValidateGestoresAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        return await _gestores.ValidateAsync(settings.Gestores, cancellationToken);
    }

    /// <summary>
    /// An empty importKind validates the tables product registration needs. A non-empty kind that
    /// maps to no tables throws before any settings-based validation runs.
    /// </summary>
    public async Task<GestoresSequenceStatus> ValidateGestoresSequencesAsync(int branch, string importKind, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var tables = string.IsNullOrWhiteSpace(importKind)
            ? GestoresSequenceTables.ProductRegistrationRequired
            : GestoresSequenceTables.ForImportKind(importKind);
        if (!string.IsNullOrWhiteSpace(importKind) && tables.Count == 0)
        {
            throw new InvalidOperationException("Tipo de importacao nao suportado: " + importKind + ".");
        }

        return await _sequences.ValidateSequencesAsync(
            settings.Gestores,
            branch == 0 ? settings.Gestores.Branch : branch,
            tables,
            cancellationToken);
    }

    public async Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        return await _gestores.ListBranchesAsync(settings.Gestores, cancellationToken);
    }

    /// <summary>
    /// CNPJs are compared by digits only, so punctuated and bare forms of the same number match.
    /// The result is false without listing branches when no authorized entry has any digits. It is
    /// also false when the target branch code is not among the listed branches.
    /// </summary>
    public async Task<bool> IsBranchInUserScopeAsync(int branch, IReadOnlyList<string> authorizedCnpjs, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var targetBranch = branch == 0 ? settings.Gestores.Branch : branch;
        var normalizedCnpjs = authorizedCnpjs
            .Select(OnlyDigits)
            .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (normalizedCnpjs.Count == 0)
        {
            return false;
        }

        var branches = await _gestores.ListBranchesAsync(settings.Gestores, cancellationToken);
        var gestoresBranch = branches.FirstOrDefault(item => item.Code == targetBranch);
        return gestoresBranch is not null && normalizedCnpjs.Contains(OnlyDigits(gestoresBranch.Cnpj));
    }

    public async Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        return await _gestores.ListBrandsAsync(settings.Gestores, cancellationToken);
    }

    /// <summary>
    /// Null is treated as empty, and only digit characters are kept.
    /// </summary>
    private static string OnlyDigits(string value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// A FileNotFoundException counts as unavailable. An InvalidOperationException counts only when
    /// its message contains both "conexao" and "Gestores", ignoring case, because &amp;&amp; binds
    /// tighter than || here.
    /// </summary>
    private static bool IsGestoresConnectionUnavailable(Exception ex)
    {
        return ex is FileNotFoundException ||
               ex is InvalidOperationException && ex.Message.Contains("conexao", StringComparison.OrdinalIgnoreCase) &&
               ex.Message.Contains("Gestores", StringComparison.OrdinalIgnoreCase);
    }
}
