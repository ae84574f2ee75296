/*
 * Checks that ImportBatchKinds.Normalize turns loose spellings of an import kind into one
 * canonical kind or throws, that a kind picks its set of required sequence tables from
 * GestoresSequenceTables, and that GestoresSequenceColumns finds the code column of a table by
 * name.
 */
using Core.Domain.Gestores;
using Core.Domain.Imports;

namespace Core.Tests;

public class ImportRulesTests
{
    /// <summary>
    /// " Product " must be trimmed, case-folded and turned into "products"; a canonical name comes
    /// back unchanged.
    /// </summary>
    [Theory]
    [InlineData(" Product ", "products")]
    [InlineData("productPackages", "productPackages")]
    public void NormalizeMapsSpellingsToTheKind(string kind, string expected)
    {
        Assert.Equal(expected, ImportBatchKinds.Normalize(kind));
    }

    [Fact]
    public void NormalizeRefusesAnUnknownKind()
    {
        // Null counts as unknown: it throws InvalidOperationException, not ArgumentNullException.
        var error = Assert.Throws<InvalidOperationException>(() => ImportBatchKinds.Normalize(null!));
        Assert.Contains("nao suportado", error.Message);
    }

    [Fact]
    public void SequenceTablesFollowTheNormalizedKindAndHaveCodeColumns()
    {
        // The singular lower-case "productpackage" must first normalize to the canonical kind
        // before ForImportKind finds its tables.
        Assert.Equal(GestoresSequenceTables.ProductPackagesImportRequired, GestoresSequenceTables.ForImportKind(ImportBatchKinds.Normalize("productpackage")));
        // Assert.Same: an unnormalized "Suppliers" returns the very people list instance, not a
        // copy.
        Assert.Same(GestoresSequenceTables.PeopleImportRequired, GestoresSequenceTables.ForImportKind("Suppliers"));
        Assert.Empty(GestoresSequenceTables.ForImportKind("stock"));
        // Table names are upper-cased before the lookup, so it must not depend on case.
        Assert.All(GestoresSequenceTables.ProductRegistrationRequired, table => Assert.True(GestoresSequenceColumns.TryGetCodeColumn(table.ToUpperInvariant(), out _)));
        Assert.True(GestoresSequenceColumns.TryGetCodeColumn("pes_telefone", out var column));
        Assert.Equal("cod_tel_pes", column);
        Assert.False(GestoresSequenceColumns.TryGetCodeColumn("pes_email", out _));
    }
}
