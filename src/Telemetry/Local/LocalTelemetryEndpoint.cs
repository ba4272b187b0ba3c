using AlbeLix.Helper;
using DrabeRex.Model.Telemetry.Local.Interfaces;
using DrabeRex.Model.Telemetry.Local.Models;
using System;
using System.IO;

namespace DrabeRex.Model.Telemetry.Local;

/// <summary>
/// Internal representation of local endpoint.
/// </summary>
public sealed class LocalTelemetryEndpoint : ILocalTelemetryEndpoint
{
    /// <summary>
    /// Password for zip file containing telemetry data.
    /// </summary>
    private readonly string _password = "ZIP_PASSWORD_PLACEHOLDER";

    /// <summary>
    /// File name for combined telemetry files.
    /// </summary>
    private readonly string _telemetryFile = ".teleData2";

    /// <summary>
    /// Full path to source folder, to read and write from and to.
    /// </summary>
    private readonly string _sourceFolder;

    /// <summary>
    /// Constructor for local endpoint.
    /// </summary>
    /// <param name="sourceFolder">Path to source folder.</param>
    /// <param name="fileName">Name of file to be saved.</param>
    public LocalTelemetryEndpoint(string sourceFolder, string? fileName = null)
    {
        // sourceFolder must be non-blank or construction throws. A null, empty or whitespace
        // fileName keeps the default file name.
        _ = Guard.ThrowIfNullOrWhitespace(sourceFolder, nameof(sourceFolder));

        // Add some file name backward compatibility issues
        if (!string.IsNullOrWhiteSpace(fileName)) _telemetryFile = fileName;

        _sourceFolder = sourceFolder;
    }

    /// <summary>
    /// Reads local telemetry data from zip file.
    /// </summary>
    public LocalTelemetryContainer? Read()
    {
        // A missing folder or file means there is no stored data, not an error, so null is
        // returned.
        if (!Directory.Exists(_sourceFolder)) return null;

        string dataFile = Path.Combine(_sourceFolder, _telemetryFile);
        if (!File.Exists(dataFile)) return null;

        _ = Directory.CreateDirectory(_sourceFolder);

        try
        {
            // The same name is used for the archive file and for the entry inside it. Any failure,
            // such as a corrupt archive or a password mismatch, returns null, and the service then
            // starts a new container.
            return ZippedJsonSerializationHelper.DeserializeFromFileInZip<LocalTelemetryContainer>(_telemetryFile, dataFile, _password);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes local telemetry data to zip file.
    /// </summary>
    /// <param name="data">Local telemetry container to write.</param>
    public void Write(LocalTelemetryContainer data)
    {
        _ = Guard.ThrowIfNull(data, nameof(data));
        _ = Directory.CreateDirectory(_sourceFolder);

        string dataFile = Path.Combine(_sourceFolder, _telemetryFile);
        
        // Maximum file size is five mega bytes (5MB) larger files will be deleted
        try
        {
            // A file at or above 5 MB (5 * 1024 * 1024 = 5,242,880 bytes) is deleted before the
            // write, so the store cannot grow without bound. Errors while checking or deleting are
            // ignored.
            FileInfo info = new(dataFile);
            if (info.Exists && info.Length >= 5 * 1024 * 1024)
            {
                info.Delete();
            }
        }
        catch (Exception)
        {
            // OK
        }

        try
        {
            // Write errors are swallowed so telemetry never throws to the caller. The data from
            // this call is then not persisted.
            ZippedJsonSerializationHelper.SerializeToFileInZip(data, _telemetryFile, dataFile, _password);
        }
        catch (Exception)
        {
            // OK
        }
    }

    /// <summary>
    /// Deletes all local files.
    /// </summary>
    public void Delete()
    {
        if (!Directory.Exists(_sourceFolder)) return;

        // Only the data file is removed. The folder stays.
        if (File.Exists(Path.Combine(_sourceFolder, _telemetryFile)))
            File.Delete(Path.Combine(_sourceFolder, _telemetryFile));

    }
}
