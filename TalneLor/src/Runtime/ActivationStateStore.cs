/*
 * Persists the engine activation state as a size-limited JSON file under the given root and reads
 * it back with fallback recovery. Reads try the primary file first, then its .previous copy, then
 * the engine folders of updater backups whose instance.id matches the local one. A recovered state
 * is written back as the new primary. Writes go through a .pending file that is flushed to disk
 * and validated before it replaces the primary, and the replaced file is kept as .previous only
 * when it was itself valid. Both public methods serialize on one semaphore, so a read that repairs
 * the file cannot interleave with a save.
 */
using System.Text.Json;

namespace TalneLor.Runtime;

public sealed class ActivationStateStore
{
    private readonly string root;
    private readonly string? updaterBackups;
    private const int MaxBytes = 65536;
    private readonly string path;
    /// <summary>
    /// Held by ReadAsync for its whole run, including the rewrite after recovery, and by SaveAsync;
    /// SaveUnlockedAsync relies on the caller holding it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public ActivationStateStore(string root, string? updaterBackups = null)
    {
        this.root = root;
        this.updaterBackups = updaterBackups;
        path = Path.Combine(root, "activation-state.json");
    }

    /// <summary>
    /// Returns null only when neither the primary nor its .previous file exists and no backup
    /// yields a state; if either existed and nothing recovers, it throws
    /// activation_state_recovery_required instead of reporting the machine as not activated.
    /// </summary>
    public async Task<Contracts.EngineActivationState?> ReadAsync(string machineId, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            var hadPrimary = File.Exists(path) ||
                File.Exists(path + ".previous");
            if (File.Exists(path))
            {
                try
                {
                    // The primary may carry a blank MachineId and still be accepted, whereas the
                    // recovery sources below must match machineId exactly.
                    return await ReadValidAsync(path, machineId, token);
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                    // Primaria corrompida, bloqueada ou vazia e recuperavel
                    // pelo anterior/backup coerente. Qualquer outra falha
                    // (cancelamento, OutOfMemory, defeito inesperado) segue
                    // fechando em erro.
                }
            }

            Contracts.EngineActivationState? recovered = null;
            try
            {
                recovered = await ReadRecoveryAsync(path + ".previous",
                    machineId, token);
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                recovered = null;
            }
            if (recovered is null)
            {
                // Without an explicit folder, the shared application-data backups directory is
                // used, and backups are searched only when the local instance.id parses as a GUID.
                var backups = updaterBackups ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Garrobex", "VallaNix", "backups");
                var instanceId = await ReadInstanceAsync(
                    Path.Combine(root, "instance.id"), token);
                if (Directory.Exists(backups) && instanceId is not null)
                {
                    // At most 64 enumerated entries are examined. A name must be 21 characters
                    // with only ASCII digits after the 7-character backup- prefix, so the
                    // descending sort is numeric, e.g. backup-00000000000020 before
                    // backup-00000000000003. Only the first 8 that contain an engine folder are
                    // tried.
                    foreach (var candidate in Directory
                        .EnumerateDirectories(backups, "backup-*")
                        .Take(64)
                        .Where(p => Path.GetFileName(p).Length == 21 &&
                            Path.GetFileName(p)[7..].All(char.IsAsciiDigit))
                        .OrderDescending()
                        .Select(p => Path.Combine(p, "engine"))
                        .Where(p => Directory.Exists(p))
                        .Take(8))
                    {
                        token.ThrowIfCancellationRequested();
                        // A backup from another installation is skipped even if its state would
                        // validate.
                        if (await ReadInstanceAsync(Path.Combine(candidate,
                                "instance.id"), token) != instanceId)
                        {
                            continue;
                        }
                        // The backup's primary is tried before its .previous, and the first one
                        // that passes ReadRecoveryAsync ends both loops.
                        foreach (var file in new[]
                        {
                            "activation-state.json",
                            "activation-state.json.previous"
                        })
                        {
                            try
                            {
                                recovered = await ReadRecoveryAsync(
                                    Path.Combine(candidate, file), machineId, token);
                                break;
                            }
                            catch (Exception ex) when (IsRecoverable(ex)) { }
                        }

                        if (recovered is not null) break;
                    }
                }
            }

            if (recovered is null)
            {
                if (!hadPrimary) return null;
                throw new InvalidDataException("activation_state_recovery_required");
            }
            // Saving the recovered state recreates a primary file, so the next read no longer has
            // to fall back to the backups.
            await SaveUnlockedAsync(recovered, token);
            return recovered;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Stricter than ReadValidAsync: a blank MachineId in the file is rejected here, because it
    /// must equal machineId exactly.
    /// </summary>
    private static async Task<Contracts.EngineActivationState?> ReadRecoveryAsync(
        string file, string machineId, CancellationToken token)
    {
        var state = await ReadValidAsync(file, machineId, token);
        if (state.MachineId != machineId)
            throw new InvalidDataException("activation_state_machine_mismatch");
        return state;
    }

    /// <summary>
    /// Rejects empty or over-64 KiB files. It throws InvalidDataException unless the state is
    /// activated, has a non-blank EngineToken and TenantCnpj and a positive StoreId, and has a
    /// MachineId that is blank or equal to machineId. It never returns null.
    /// </summary>
    private static async Task<Contracts.EngineActivationState?> ReadValidAsync(
        string file, string machineId, CancellationToken token)
    {
        await using var stream = new FileStream(file, FileMode.Open,
            FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        if (stream.Length <= 0 || stream.Length > 65536)
            throw new InvalidDataException("activation_state_invalid");
        var state = await JsonSerializer
            .DeserializeAsync<Contracts.EngineActivationState>(stream, cancellationToken: token);
        if (state?.IsActivated != true ||
            string.IsNullOrWhiteSpace(state.EngineToken) ||
            state.StoreId is null or <= 0 ||
            string.IsNullOrWhiteSpace(state.TenantCnpj) ||
            (!string.IsNullOrWhiteSpace(state.MachineId) &&
             state.MachineId != machineId))
        {
            throw new InvalidDataException("activation_state_invalid");
        }
        return state;
    }

    public async Task SaveAsync(Contracts.EngineActivationState state, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try { await SaveUnlockedAsync(state, token); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// These failures mean the file is unusable; cancellation and any other exception pass through
    /// every catch that uses this filter.
    /// </summary>
    private static bool IsRecoverable(Exception ex) =>
        ex is JsonException or IOException or UnauthorizedAccessException
            or InvalidDataException;

    /// <summary>
    /// Returns the id in canonical lowercase hyphenated GUID form, so comparisons ignore case and
    /// surrounding whitespace. Returns null when the file is missing, unreadable, empty, over 128
    /// bytes or not a GUID.
    /// </summary>
    private static async Task<string?> ReadInstanceAsync(
        string file, CancellationToken token)
    {
        try
        {
            await using var stream = new FileStream(file,
                FileMode.Open, FileAccess.Read, FileShare.Read, 128,
                FileOptions.Asynchronous);
            if (stream.Length <= 0 || stream.Length > 128) return null;
            using var reader = new StreamReader(stream);
            var value = (await reader.ReadToEndAsync(token)).Trim();
            return Guid.TryParse(value, out var parsed) ? parsed.ToString("D") : null;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    private async Task SaveUnlockedAsync(
        Contracts.EngineActivationState state, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        if (bytes.Length > MaxBytes) throw new InvalidDataException("activation_state_too_large");
        var temp = path + ".pending";
        try
        {
            // WriteThrough plus Flush(true) pushes the bytes to disk before any rename touches the
            // primary.
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, token);
                await stream.FlushAsync(token);
                stream.Flush(true);
            }
            // Reading the pending copy back with the reader's own rules means a state that
            // ReadAsync would reject is never moved over the primary.
            await ReadValidAsync(temp, state.MachineId ?? "", token);
            token.ThrowIfCancellationRequested();
            if (File.Exists(path))
            {
                // Se o estado atual esta corrompido (bloqueado, vazio, invalido),
                // substitui sem conservar lixo como backup.
                var currentValid = false;
                try
                {
                    await ReadValidAsync(path, state.MachineId ?? "", token);
                    currentValid = true;
                }
                catch (Exception ex) when (ex is JsonException or IOException
                    or UnauthorizedAccessException or InvalidDataException) { }
                File.Replace(temp, path, currentValid ? path + ".previous" : null);
            }
            else File.Move(temp, path);
            // If .previous is now missing or fails the recovery checks, for instance because an
            // invalid old primary was discarded, it is overwritten with a copy of the new primary
            // so ReadAsync has a second candidate.
            try { await ReadRecoveryAsync(path + ".previous",
                    state.MachineId ?? "", token); }
            catch (Exception ex) when (IsRecoverable(ex))
            { File.Copy(path, path + ".previous", true); }
        }
        finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
