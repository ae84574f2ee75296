using Microsoft.Extensions.Hosting;

namespace TalneLor.Runtime;

/// <summary>
/// Status of the MixFiscal token without its value: the engine's activation file must hold the
/// engine token and the local Core configuration the MixFiscal token. The last status is kept and
/// checked again only after Diagnostics.MixFiscalValidationMinIntervalMinutes.
/// </summary>
public sealed class ThirdPartyTokenStore
{
    private readonly EngineOptions _options;
    private readonly IHostEnvironment _environment;
    private LocalTokenStatus? _last;

    public ThirdPartyTokenStore(EngineOptions options, IHostEnvironment environment)
    {
        _options = options;
        _environment = environment;
    }

    /// <summary>
    /// The Core's local configuration, where its MixFiscal settings carry the token.
    /// </summary>
    private static string CoreConfigurationPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex", "Core", "settings.json");

    public LocalTokenStatus ReadMixFiscalStatus()
    {
        if (!_options.Diagnostics.MixFiscalValidationEnabled)
        {
            return new("disabled", "Validacao do token MixFiscal desativada", false, false, null, null);
        }

        var now = DateTimeOffset.UtcNow;
        if (_last?.CheckedAt is { } checkedAt &&
            now - checkedAt < TimeSpan.FromMinutes(_options.Diagnostics.MixFiscalValidationMinIntervalMinutes))
        {
            return _last;
        }

        var engine = LocalTokenPresence.Inspect(Path.Combine(_environment.ContentRootPath, "activation-state.json"), "EngineToken");
        var core = LocalTokenPresence.Inspect(CoreConfigurationPath, "MixFiscal", "Token");
        // The engine file is reported first: without activation the Core token is never used.
        var (status, isEngine) = engine != TokenFileStatus.Present ? (engine, true) : (core, false);
        var issue = LocalTokenPresence.Issue(status, isEngine);
        return _last = status == TokenFileStatus.Present
            ? new("ok", "Token MixFiscal configurado", true, true, now, null)
            : new(status is TokenFileStatus.MissingFile or TokenFileStatus.MissingToken ? "not_configured" : "error",
                issue, core == TokenFileStatus.Present, false, now, issue);
    }
}
