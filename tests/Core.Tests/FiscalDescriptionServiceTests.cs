/*
 * Checks the texts that FiscalDescriptionService builds for a product's ICMS and PIS/COFINS
 * fields: how codes are padded, which ICMS code wins, how the FCP and benefit parts read when
 * present or absent, the fallbacks for missing PIS/COFINS codes and the 100-character cut.
 */
using Core.Application.Products;
using Core.Domain.Products;

namespace Core.Tests;

public class FiscalDescriptionServiceTests
{
    private readonly FiscalDescriptionService _service = new();

    [Fact]
    public void BuildsIcmsAndPisCofinsDescriptions()
    {
        // CST "60" must come out padded to "060", the 2m FCP as "FCP 2%", and the benefit code
        // "sp123" upper-cased to "SP123".
        var icms = _service.BuildIcmsDescription(new IcmsTaxInfo { CstSaida = "60", Fecp = 2m }, "sp123");
        var pisCofins = _service.BuildPisCofinsDescription(new PisCofinsTaxInfo
        {
            CstSaidaPis = "1", CstEntradaPis = "50", AliquotaSaidaPis = 1.65m, AliquotaSaidaCofins = 7.6m, NaturezaReceita = "12"
        });

        Assert.Equal("ICMS CST 060 - ICMS ST RETIDO - FCP 2% - CBenef SP123", icms);
        // Exit CST "1" is padded to "01", nature "12" to "012", and the entry CST "50" is appended
        // last as "Ent 50".
        Assert.Equal("PIS/COFINS CST 01 - PIS 1.65% - COFINS 7.6% - Nat 012 - Ent 50", pisCofins);
    }

    /// <summary>
    /// Row by row: CST "0" wins over CSOSN "102"; an empty CST lets the CSOSN through; "x" yields
    /// no code at all; "99" gets the generic text.
    /// </summary>
    [Theory]
    [InlineData("0", "102", "ICMS CST 000 - TRIBUTADO INTEGRALMENTE - SEM FCP - SEM BENEFICIO")]
    [InlineData("", "102", "ICMS CSOSN 102 - SIMPLES SEM CREDITO - SEM FCP - SEM BENEFICIO")]
    [InlineData("x", "", "ICMS - TRIBUTACAO NAO IDENTIFICADA - SEM FCP - SEM BENEFICIO")]
    [InlineData("99", "", "ICMS CST 099 - TRIBUTACAO ICMS - SEM FCP - SEM BENEFICIO")]
    public void IcmsTakesCstBeforeCsosnAndPadsCodes(string cst, string csosn, string expected)
    {
        Assert.Equal(expected, _service.BuildIcmsDescription(new IcmsTaxInfo { CstSaida = cst, Csosn = csosn }));
    }

    [Fact]
    public void IcmsIsCutTo100Characters()
    {
        // The 120-character benefit code plus the fixed prefix is far over 100 characters, so only
        // the head of the text survives the cut.
        var text = _service.BuildIcmsDescription(new IcmsTaxInfo { CstSaida = "10" }, new string('B', 120));

        Assert.Equal(100, text.Length);
        Assert.StartsWith("ICMS CST 010 - TRIBUTADO COM ST - SEM FCP - CBenef BBB", text);
    }

    [Fact]
    public void PisCofinsEntryCstFallsBackToExitCstAndMissingCodesToZeros()
    {
        // With no entry CST the exit CST "06" is reused for "Ent", and a missing nature becomes
        // "000".
        Assert.Equal("PIS/COFINS CST 06 - Nat 000 - Ent 06", _service.BuildPisCofinsDescription(new PisCofinsTaxInfo { CstSaidaPis = "6" }));
        // Nature "abcd" is upper-cased and cut to three characters, and both missing CSTs become
        // "00".
        Assert.Equal("PIS/COFINS CST 00 - Nat ABC - Ent 00", _service.BuildPisCofinsDescription(new PisCofinsTaxInfo { NaturezaReceita = "abcd" }));
    }
}
