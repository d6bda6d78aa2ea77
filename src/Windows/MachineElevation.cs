/*
 * Carries out printer-spooler changes in a second, elevated instance of the same executable and
 * brings back its answer. On the unelevated side, RunAsync, RemoveAsync and RemoveSelectedAsync
 * all go through SendAsync. SendAsync opens a uniquely named pipe, starts the executable with the
 * runas verb and "--machine <pipe> <version>", writes one request and reads one reply. ServeAsync
 * is the elevated side: it connects to that pipe, reloads and checks the configuration itself, and
 * hands the work to PowerShellBackend. Both directions carry one JSON document per
 * newline-terminated line through WriteAsync and ReadAsync. LastStep is shared static state that
 * SendAsync clears on every call and sets only from a failed reply.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Minetra.Core;

namespace Minetra.Windows;

/// <summary>Runs the spooler changes in an elevated copy of this program, over a named pipe.</summary>
public static class MachineElevation
{
    /// <summary>
    /// Upper bound in bytes (4 MiB) on one line read by ReadAsync; a longer line fails as
    /// InvalidHelperPayload instead of growing the buffer further.
    /// </summary>
    internal const int Limit = 4194304;

    /// <summary>
    /// Step the elevated side reported for the most recent failed call; it stays None after a
    /// success or when the failure happened before any reply arrived.
    /// </summary>
    public static MachineStep LastStep { get; private set; }

    public static Task RunAsync(PrinterSettings settings, Endpoint endpoint, CancellationToken token)
        => SendAsync(settings, new MachineRequest(settings.PlanFingerprint, endpoint.Host + ":" + endpoint.Port, OwnerSid(),
            DriverVersion: settings.DriverVersion), token);

    /// <summary>
    /// A reply without a Removal section counts as a malformed payload even when Ok is true.
    /// </summary>
    internal static async Task<RemovalResult> RemoveAsync(PrinterSettings settings, string? fingerprint, bool removeDriver,
        bool allowSpoolerRestart, bool forceRemoval)
    {
        var reply = await SendAsync(settings, new MachineRequest(settings.PlanFingerprint, "", OwnerSid(), "Remove", fingerprint,
            removeDriver, settings.DriverVersion, allowSpoolerRestart, forceRemoval), CancellationToken.None);
        return reply.Removal ?? throw new InstallerException(ErrorCode.InvalidHelperPayload);
    }

    internal static async Task<SelectiveQueueResult[]> RemoveSelectedAsync(PrinterSettings settings, string fingerprint, string[] queueIds)
    {
        var reply = await SendAsync(settings, new MachineRequest(settings.PlanFingerprint, "", OwnerSid(), "RemoveSelected", fingerprint,
            DriverVersion: settings.DriverVersion, QueueIds: queueIds), CancellationToken.None);
        return reply.SelectiveRemoval ?? throw new InstallerException(ErrorCode.InvalidHelperPayload);
    }

    /// <summary>
    /// The elevated side builds the queue comment from UserMarker of this SID, so the queue is
    /// marked for the user who started the call, not for the elevated account.
    /// </summary>
    private static string OwnerSid() => WindowsIdentity.GetCurrent().User!.Value;

    private static async Task<MachineReply> SendAsync(PrinterSettings settings, MachineRequest request, CancellationToken token)
    {
        LastStep = MachineStep.None;
        // A fresh GUID per call keeps pipe names from colliding between calls; the server stream
        // accepts a single client.
        var pipeName = "BRILETIA-MINETRA-" + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = "--machine " + pipeName + " " + settings.DriverVersion
        };
        Process? process;
        try
        {
            process = Process.Start(start);
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            throw new InstallerException(ErrorCode.ElevationCancelled);
        }
        // With shell execution Process.Start may return null, which is treated as a failure to
        // start the worker.
        using var elevated = process ?? throw new InstallerException(ErrorCode.WorkerStart);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One ten-minute budget, also cancelled by the caller's token, covers connecting, both
        // messages and the worker's exit.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            var connection = pipe.WaitForConnectionAsync(timeout.Token);
            // If the worker exits before connecting, waiting on the connection alone would last
            // until the timeout; racing it against the exit turns an early exit into WorkerStart.
            if (await Task.WhenAny(connection, elevated.WaitForExitAsync(timeout.Token)) != connection)
                throw new InstallerException(ErrorCode.WorkerStart);
            await connection;
            await WriteAsync(pipe, request, timeout.Token);
            var reply = await ReadAsync<MachineReply>(pipe, timeout.Token);
            // The reply is read before waiting for the exit, so the worker can complete its write
            // and end.
            await elevated.WaitForExitAsync(timeout.Token);
            if (reply.Ok) return reply;
            LastStep = reply.Step;
            // A failed reply that carries no code of its own falls back to PrinterOperationFailed.
            throw new InstallerException(reply.Code ?? ErrorCode.PrinterOperationFailed);
        }
        catch (OperationCanceledException)
        {
            // Timeout and caller cancellation both surface as ServiceOperationFailed;
            // InstallerExceptions thrown inside the try pass through untouched.
            throw new InstallerException(ErrorCode.ServiceOperationFailed);
        }
    }

    /// <summary>The elevated side: acts only on the protected configuration the request was planned on.</summary>
    internal static async Task<int> ServeAsync(string pipeName, string version)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 30 seconds for the unelevated side's pipe; a timeout here is outside the
        // try, so no reply is written.
        await pipe.ConnectAsync(30000);
        MachineReply reply;
        try
        {
            // Settings come from the elevated side's own AdminConfiguration, not from the request;
            // the request's fingerprint must equal the one computed here, so a request planned on
            // other settings is refused with SecurityControlFailed.
            var settings = DriverProfiles.Select(AdminConfiguration.Load(), version);
            var request = await ReadAsync<MachineRequest>(pipe, CancellationToken.None);
            if (request.ConfigFingerprint != settings.PlanFingerprint)
                throw new InstallerException(ErrorCode.SecurityControlFailed);
            // Only these three operations ever reach PowerShellBackend.
            if (request.Operation is not ("Ensure" or "Remove" or "RemoveSelected"))
                throw new InstallerException(ErrorCode.InvalidHelperPayload);
            reply = await PowerShellBackend.RunAsync<MachineReply>(new
            {
                request.Operation,
                Settings = settings,
                Request = request,
                Comment = Kx85Preferences.UserMarker(request.OwnerSid) + " pending"
            }, CancellationToken.None);
            // Stored data is cleared only after a fully successful removal, and the result of that
            // clearing is written into the reply's StorageRemoved.
            if (reply is { Ok: true, Removal.GlobalComplete: true })
                reply = reply with { Removal = reply.Removal with { StorageRemoved = RemovalStorage.Clear() } };
        }
        catch (InstallerException error)
        {
            // Every InstallerException raised here, including those from loading settings or from
            // the backend, is reported with the Configuration step.
            reply = new MachineReply(false, error.Code, MachineStep.Configuration);
        }
        await WriteAsync(pipe, reply, CancellationToken.None);
        // The process exits with 0 on success and 2 on any reported failure.
        return reply.Ok ? 0 : 2;
    }

    private static async Task WriteAsync<T>(Stream pipe, T value, CancellationToken token)
    {
        // Unindented System.Text.Json escapes control characters inside strings, and no UTF-8
        // multibyte sequence contains byte 0x0A, so the trailing newline is the only newline byte
        // in the message.
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value) + "\n"), token);
        await pipe.FlushAsync(token);
    }

    private static async Task<T> ReadAsync<T>(Stream pipe, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        var one = new byte[1];
        // Reading one byte at a time consumes nothing past the newline; end of stream (a read of
        // 0) also stops the loop, and whatever was gathered is then parsed.
        while (await pipe.ReadAsync(one, token) == 1 && one[0] != (byte)'\n')
        {
            // Checked before each write, so a line may hold exactly Limit bytes and the next byte
            // throws.
            if (buffer.Length == Limit) throw new InstallerException(ErrorCode.InvalidHelperPayload);
            buffer.WriteByte(one[0]);
        }
        try
        {
            // An empty line raises JsonException and the literal null deserializes to null; both
            // become InvalidHelperPayload.
            return JsonSerializer.Deserialize<T>(buffer.ToArray()) ?? throw new InstallerException(ErrorCode.InvalidHelperPayload);
        }
        catch (JsonException)
        {
            throw new InstallerException(ErrorCode.InvalidHelperPayload);
        }
    }
}
