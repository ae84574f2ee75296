/*
 * Registers the application layer's services with the dependency-injection container and returns
 * the same collection so calls can be chained. FiscalDescriptionService and SqlSelectOnlyValidator
 * are singletons, so one instance is shared for the container's lifetime. Every other service is
 * scoped, so each scope gets its own instance.
 */
using Core.Application.Csv;
using Core.Application.Imports;
using Core.Application.Migration;
using Core.Application.Products;
using Core.Application.One;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddCoreApplication(this IServiceCollection services)
    {
        services.AddSingleton<FiscalDescriptionService>();
        services.AddSingleton<SqlSelectOnlyValidator>();
        services.AddScoped<ProductRegistrationService>();
        services.AddScoped<CsvImportService>();
        services.AddScoped<ImportBatchService>();
        services.AddScoped<ImportBatchCommitService>();
        services.AddScoped<ProductFiscalReviewService>();
        services.AddScoped<CoreOneAccessService>();
        services.AddScoped<CoreWriteAuthorizationService>();
        services.AddScoped<MigrationCatalogService>();
        services.AddScoped<DatabaseImportPreviewJobService>();
        services.AddScoped<DatabaseImportPreviewResultService>();
        return services;
    }
}
