using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    /// <summary>
    /// Runs Windows PowerShell scripts: every Windows printing call of the program (queues, ports,
    /// drivers, the spooler) goes through here as plain cmdlet lines.
    /// </summary>
    public class PowerShellService
    {
        /// <summary>
        /// Lines put before every script: a failing cmdlet ends the script with a non-zero exit
        /// code, and the output is UTF-8 so Korean queue names survive.
        /// </summary>
        private const string Preamble =
            "$ErrorActionPreference = 'Stop'\n[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n";

        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Runs powershell.exe -NoProfile -NonInteractive -Command with the script. A script that
        /// does not end within the timeout is killed and reported with exit code -1.
        /// </summary>
        public async Task<ProcessResult> RunScriptAsync(string script, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            var startInfo = new ProcessStartInfo("powershell.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", Preamble + script })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = new Process { StartInfo = startInfo };
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                return new ProcessResult { ExitCode = -1, StandardError = $"PowerShell 실행 실패: {ex.Message}" };
            }

            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout ?? DefaultTimeout);
            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                cancellationToken.ThrowIfCancellationRequested();
                return new ProcessResult { ExitCode = -1, TimedOut = true, StandardError = "PowerShell 실행 시간 초과" };
            }

            return new ProcessResult
            {
                ExitCode = process.ExitCode,
                StandardOutput = await output,
                StandardError = (await error).Trim()
            };
        }

        /// <summary>
        /// Runs a script that ends in ConvertTo-Json and reads its objects: no output is an empty
        /// list and one object is a list of one, as ConvertTo-Json writes them. Null when the
        /// script failed.
        /// </summary>
        public async Task<List<JsonElement>?> QueryJsonAsync(string script)
        {
            var result = await RunScriptAsync(script);
            if (!result.Success)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(result.StandardOutput))
            {
                return new List<JsonElement>();
            }

            var root = JsonDocument.Parse(result.StandardOutput).RootElement;
            return root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement> { root };
        }

        /// <summary>
        /// The Name of every object a Get- cmdlet lists, compared without regard to case; null
        /// when the script failed.
        /// </summary>
        public async Task<HashSet<string>?> QueryNamesAsync(string cmdlet)
        {
            var items = await QueryJsonAsync($"{cmdlet} | Select-Object -Property Name | ConvertTo-Json");
            return items?.Select(item => item.GetProperty("Name").GetString() ?? string.Empty).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A PowerShell literal string: single quotes, with a quote inside doubled.
        /// </summary>
        public static string Quote(string? text) => "'" + (text ?? string.Empty).Replace("'", "''") + "'";

        /// <summary>
        /// Stops the spooler, clears its queued jobs and starts it again; true when every step
        /// succeeded.
        /// </summary>
        public async Task<bool> ResetSpoolerAsync()
        {
            var result = await RunScriptAsync(
                "Stop-Service -Name Spooler -Force\n" +
                "Remove-Item -Path 'C:\\Windows\\System32\\spool\\PRINTERS\\*' -Force\n" +
                "Start-Service -Name Spooler");
            return result.Success;
        }
    }
}
