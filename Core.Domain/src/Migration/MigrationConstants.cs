namespace Core.Domain.Migration;

/// <summary>
/// These are plain string constants, so changing one changes every value sent or compared with it.
/// </summary>
public static class RemoteEngineMigrationCapability
{
    public const string MigrationLegacyDatabaseExtractPreview = "migration.legacy-database.extract.preview";
}

public static class RemoteEngineMigrationMode
{
    public const string Preview = "preview";
}

public static class MigrationProductCodes
{
    public const string Core = "CORE";
}

public static class MigrationAccessModes
{
    public const string Common = "common";
}
