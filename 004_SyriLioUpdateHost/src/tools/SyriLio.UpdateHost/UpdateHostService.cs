using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriLio.UpdateHost;

internal sealed record UpdateProgress(string Status, string Detail, int Percent, bool Indeterminate = false);

internal sealed record UpdateRunResult(bool Success, string Message, string? TargetVersion = null, string? ReleaseId = null);
