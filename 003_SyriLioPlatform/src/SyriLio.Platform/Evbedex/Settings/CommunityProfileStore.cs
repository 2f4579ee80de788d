/*
 * Keeps a small community profile as indented JSON in the runtime settings folder. Loading and
 * saving each take the same single-slot semaphore, so within one store instance a read never
 * overlaps a write. Loading returns a default profile when the file is missing, deserializes to
 * null, or holds malformed JSON. Saving writes a temporary sibling file and then moves it over the
 * profile.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Evbedex.Settings;

public sealed class CommunityProfileSettings
{
    public string ScreenName { get; set; } = string.Empty;

    public string MachineName { get; set; } = string.Empty;

    public string MachineType { get; set; } = string.Empty;

    public bool AllowCommunityComments { get; set; } = true;

    public int? ApproximateSystemYear { get; set; }

    public bool IsCustomBuilt { get; set; }
}

public sealed class CommunityProfileStore
{
    private const string FileName = "community-profile.json";
    /// <summary>
    /// One slot per instance: separate CommunityProfileStore objects do not share this gate and can
    /// touch the file at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public string ProfilePath
        => Path.Combine(RuntimePaths.Settings, FileName);

    public async Task<CommunityProfileSettings> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);

        try
        {
            Directory.CreateDirectory(RuntimePaths.Settings);

            if (!File.Exists(ProfilePath))
            {
                return new CommunityProfileSettings();
            }

            await using FileStream stream = File.OpenRead(ProfilePath);

            // A file containing the JSON literal null deserializes to null and is replaced by a
            // default profile.
            return await JsonSerializer.DeserializeAsync<CommunityProfileSettings>(
                       stream,
                       _json,
                       cancellationToken)
                   ?? new CommunityProfileSettings();
        }
        catch (JsonException)
        {
            // Only malformed JSON falls back to defaults; I/O errors and cancellation still reach
            // the caller.
            return new CommunityProfileSettings();
        }
        finally
        {
            // Released in finally so an exception after acquiring cannot leave the gate held; a
            // cancelled WaitAsync throws before the try and never acquires it.
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        CommunityProfileSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        await _gate.WaitAsync(cancellationToken);

        try
        {
            Directory.CreateDirectory(RuntimePaths.Settings);

            string tempPath = ProfilePath + ".tmp";
            // The using block closes the temporary file before the move, which would otherwise hit
            // a still-open handle.
            await using (FileStream stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, settings, _json, cancellationToken);
            }

            // If serialization throws, this move never runs, so the existing profile stays as it
            // was and only the .tmp file is left.
            File.Move(tempPath, ProfilePath, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
