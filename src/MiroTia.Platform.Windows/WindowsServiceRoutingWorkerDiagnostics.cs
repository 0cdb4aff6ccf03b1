/*
 * Holds a PowerShell script as a raw string constant that starts a routing worker with redirected
 * output and turns its stdout and stderr lines into short classified diagnostic events reported
 * through Write-SafeProgress. Initialize-WorkerOutput returns a capture object that repeated
 * Pump-WorkerOutput calls and a final Close-WorkerOutput share. Each complete line of at most 2048
 * characters is stripped of ANSI colour codes and must match the logger prefix. A matching line
 * then becomes one event with category, source, reason, operation, UDP family and socket cause.
 * Capture stops after 60 seconds, 32768 characters or 20 events, but both pipes are still drained.
 */
namespace MiroTia.Platform.Windows;

/// <summary>
/// Classification traced on "ERROR router: unable to update bind: write udp6 peer: connection
/// refused": module router gives source router, and the bind prefix switches the category to
/// bind-failed with bindFailure set. Reason is bind-failed, operation bind-update, and the ": write
/// udp6 " match gives UDP family udp6. Socket cause is connection-refused, taken from the match
/// with the highest index among all patterns. An INFO line yields an event only for a router
/// "pre-match: forward" line via a wireguard outbound, reported as flow-forwarded. Lines from other
/// modules keep source unknown, so reason is other and the remaining fields are unknown.
/// </summary>
internal static class WindowsServiceRoutingWorkerDiagnostics
{
    /// <summary>
    /// Each Pump-WorkerOutput call consumes at most 16 already-completed reads per stream and never
    /// waits, so callers must poll it. A zero-length read marks that stream done. A line reaching
    /// 2048 characters is cleared and its remaining characters are dropped until the next newline.
    /// End-WorkerCapture acts only once, and afterwards each stream's remaining data is copied into
    /// Stream.Null instead of being read. When both streams are done, capture-ended is reported
    /// once. Any error ends capture as unavailable. Close-WorkerOutput pumps once more, clears
    /// buffers, disposes the readers and reads the exceptions of faulted tasks.
    /// </summary>
    internal const string Script = """
function Start-ServiceRoutingWorker([string]$executable, [string]$configuration) {
  $info = New-Object Diagnostics.ProcessStartInfo
  $info.FileName = $executable
  $info.Arguments = 'run -c "' + $configuration + '"'
  $info.WorkingDirectory = [Environment]::SystemDirectory
  $info.UseShellExecute = $false
  $info.CreateNoWindow = $true
  $info.RedirectStandardOutput = $true
  $info.RedirectStandardError = $true
  return [Diagnostics.Process]::Start($info)
}
function Get-WorkerReason([string]$source, [string]$message, [bool]$bindFailure) {
  if ($source -eq 'unknown') { return 'other' }
  if ($source -eq 'wireguard' -and $message -match '^(?:wireguard: )?(?:peer\([^\r\n)]{1,100}\) - )?failed to send handshake initiation: ') { return 'handshake-initiation-send-failed' }
  if ($bindFailure -and $message -cmatch '^(?:unable to update bind|failed to reopen bind|bind close failed): ') { return 'bind-failed' }
  if ($message -match '(?:^|: )(?:context deadline exceeded|i/o timeout|connection timed out)\.?$') { return 'timeout' }
  if ($message -match '(?:^|: )(?:network is unreachable|no route to host|A socket operation was attempted to an unreachable network)\.?$') { return 'network-unreachable' }
  if ($message -match '(?:^|: )(?:permission denied|access is denied|An attempt was made to access a socket in a way forbidden by its access permissions)\.?$') { return 'permission-denied' }
  if ($message -match '(?:^|: )(?:connection refused|No connection could be made because the target machine actively refused it)\.?$') { return 'connection-refused' }
  if ($message -match '(?:^|: )(?:tls: failed to verify certificate:|x509: certificate (?:signed by unknown authority|has expired|is not yet valid|is valid for|relies on legacy Common Name))') { return 'certificate-failed' }
  if ($bindFailure) { return 'bind-failed' }
  return 'other'
}
function Get-WorkerSocketCause([string]$source, [string]$message) {
  if ($source -eq 'unknown') { return 'unknown' }
  # Select the last recognized exception-chain cause; never parse a port or invent a native error number.
  $patterns = @(
    @{ Code='invalid-argument'; Text='invalid argument|An invalid argument was supplied|WSAEINVAL' },
    @{ Code='address-in-use'; Text='address already in use|Only one usage of each socket address \(protocol/network address/port\) is normally permitted|WSAEADDRINUSE' },
    @{ Code='address-not-available'; Text='cannot assign requested address|The requested address is not valid in its context|WSAEADDRNOTAVAIL' },
    @{ Code='permission-denied'; Text='permission denied|access is denied|An attempt was made to access a socket in a way forbidden by its access permissions|WSAEACCES' },
    @{ Code='network-unreachable'; Text='network is unreachable|no route to host|A socket operation was attempted to an unreachable network|WSAENETUNREACH|WSAEHOSTUNREACH' },
    @{ Code='timeout'; Text='context deadline exceeded|i/o timeout|connection timed out|WSAETIMEDOUT' },
    @{ Code='connection-reset'; Text='connection reset by peer|An existing connection was forcibly closed by the remote host|WSAECONNRESET' },
    @{ Code='connection-refused'; Text='connection refused|No connection could be made because the target machine actively refused it|WSAECONNREFUSED' },
    @{ Code='message-too-large'; Text='message too long|message too large|A message sent on a datagram socket was larger than the internal message buffer or some other network limit|WSAEMSGSIZE' }
  )
  $last=-1; $cause='unknown'
  foreach ($pattern in $patterns) {
    foreach ($match in [regex]::Matches($message, ('(?i)(?:^|: )(?:' + $pattern.Text + ')\.?(?=$|: )'))) {
      if ($match.Index -gt $last) { $last=$match.Index; $cause=$pattern.Code }
    }
  }
  return $cause
}
function Get-WorkerOperation([string]$source, [string]$message) {
  if ($source -notin @('wireguard','router')) { return 'unknown' }
  if ($source -eq 'wireguard' -and $message -match '^(?:wireguard: )?(?:peer\([^\r\n)]{1,100}\) - )?failed to send handshake initiation: ') { return 'handshake-send' }
  if ($message -cmatch '^(?:update bind|unable to update bind): ') { return 'bind-update' }
  if ($message -cmatch '^failed to reopen bind: ') { return 'bind-reopen' }
  if ($message -cmatch '^bind close failed: ') { return 'bind-close' }
  return 'unknown'
}
function Get-WorkerUdpFamily([string]$source, [string]$message) {
  if ($source -eq 'unknown') { return 'unknown' }
  $families = [regex]::Matches($message, '(?:^|: | - )(?:listen|dial|read|write|connect) (udp4|udp6)(?= )')
  if ($families.Count -eq 0) { return 'unknown' }
  return $families[$families.Count-1].Groups[1].Value
}
function Get-WorkerClassification([string]$line) {
  if (-not $line -or $line.Length -gt 2048) { return $null }
  $plain = [regex]::Replace($line, '\x1B\[[0-9;]*m', '')
  # Match the logger/module prefix, never keywords found inside a domain, error detail or quoted payload.
  if ($plain -cnotmatch '^(?:(?:[+-][0-9]{4} )?[0-9]{4}-[0-9]{2}-[0-9]{2} (?:[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]+)? )?)?(?<level>ERROR|INFO)(?:\[[0-9.]+\])?\s+(?:\[[^\]\r\n]{1,80}\]\s+)?(?<module>[^:\r\n]{1,100}): (?<message>[^\r\n]*)$') { return $null }
  $level=$Matches['level']; $module=$Matches['module']; $message=$Matches['message']
  $source='unknown'; $category='worker-error'; $bindFailure=$false
  if ($module -ceq 'dns') { $source='dns' }
  elseif ($module -cmatch '^endpoint/wireguard\[wireguard-[a-z0-9-]+\]$') { $source='wireguard'; $category='endpoint-network-error' }
  elseif ($module -ceq 'inbound/tun[service-in]') { $source='tun'; $category='tun-network-error' }
  elseif ($module -ceq 'router') { $source='router'; $category='router-network-error' }
  if ($level -ceq 'INFO') {
    if ($source -ne 'router' -or $message -cnotmatch '^pre-match: forward (?:tcp|udp|icmp) connection from .+ via outbound/wireguard\[wireguard-[a-z0-9-]+\]$') { return $null }
    return [pscustomobject]@{ Category='flow-forwarded'; Source='router'; Reason='other'; Operation='unknown'; UdpFamily='unknown'; SocketError='unknown' }
  }
  if ($source -eq 'dns' -and $message.StartsWith('lookup failed for ', [StringComparison]::Ordinal)) { $category='dns-lookup-failed' }
  elseif ($source -eq 'dns' -and $message.StartsWith('exchange failed for ', [StringComparison]::Ordinal)) { $category='dns-exchange-failed' }
  elseif ($source -in @('wireguard', 'router') -and $message -cmatch '^(?:update bind|bind socket|bind interface|bind|unable to update bind|failed to reopen bind|bind close failed): ') { $category='bind-failed'; $bindFailure=$true }
  return [pscustomobject]@{ Category=$category; Source=$source; Reason=(Get-WorkerReason $source $message $bindFailure);
    Operation=(Get-WorkerOperation $source $message); UdpFamily=(Get-WorkerUdpFamily $source $message); SocketError=(Get-WorkerSocketCause $source $message) }
}
function New-WorkerOutput([IO.StreamReader[]]$readers) {
  if ($readers.Count -ne 2 -or @($readers | Where-Object { $null -eq $_ }).Count -ne 0) { throw 'Pipe capture unavailable.' }
  $streams = @()
  foreach ($reader in $readers) {
    $buffer = New-Object char[] 512
    $streams += [pscustomobject]@{ Reader=$reader; Buffer=$buffer; Pending=$reader.ReadAsync($buffer, 0, $buffer.Length); Line=(New-Object Text.StringBuilder); Dropping=$false; Done=$false; Drain=$null }
  }
  return [pscustomobject]@{ Streams=$streams; Watch=[Diagnostics.Stopwatch]::StartNew(); LimitMs=60000; LimitChars=32768; Chars=0; Capturing=$true; EndReported=$false; Events=0; ObservedLines=0L; WireGuardBindFailed=$false }
}
function End-WorkerCapture($capture, [string]$result) {
  if (-not $capture.Capturing) { return }
  $capture.Capturing = $false
  foreach ($stream in $capture.Streams) { $null = $stream.Line.Clear(); $stream.Dropping=$true }
  Write-SafeProgress 'worker-output' $result
}
function Pump-WorkerOutput($capture) {
  if (-not $capture) { return }
  try {
    if ($capture.Capturing -and $capture.Watch.ElapsedMilliseconds -ge $capture.LimitMs) { End-WorkerCapture $capture 'capture-time-limit' }
    foreach ($stream in $capture.Streams) {
      for ($pass=0; $pass -lt 16 -and -not $stream.Done -and $stream.Pending.IsCompleted; $pass++) {
        $length = $stream.Pending.GetAwaiter().GetResult()
        $stream.Pending = $null
        if ($length -eq 0) { $stream.Done=$true; [Array]::Clear($stream.Buffer, 0, $stream.Buffer.Length); break }
        if ($capture.Capturing) {
          for ($i=0; $i -lt $length; $i++) {
            $capture.Chars++
            if ($capture.Chars -gt $capture.LimitChars) { End-WorkerCapture $capture 'capture-volume-limit'; break }
            $character = $stream.Buffer[$i]
            if ($character -eq [char]10) {
              $capture.ObservedLines++
              $observedAt=$capture.Watch.ElapsedMilliseconds
              if (-not $stream.Dropping) {
                $classification = Get-WorkerClassification ($stream.Line.ToString().TrimEnd([char]13))
                if ($classification) {
                  if ($classification.Source -eq 'wireguard' -and $classification.Category -eq 'bind-failed') { $capture.WireGuardBindFailed=$true }
                  # One observed line -> one event, even when its message contains nested exceptions.
                  Write-SafeProgress 'worker-output' $classification.Category 1 $classification.Source $classification.Reason $classification.Operation $classification.UdpFamily $classification.SocketError $capture.ObservedLines $observedAt
                  $capture.Events++
                  if ($capture.Events -ge 20) { End-WorkerCapture $capture 'capture-event-limit' }
                }
              }
              $null = $stream.Line.Clear(); $stream.Dropping=$false
              if (-not $capture.Capturing) { break }
            } elseif (-not $stream.Dropping) {
              if ($stream.Line.Length -ge 2048) { $null=$stream.Line.Clear(); $stream.Dropping=$true }
              else { $null=$stream.Line.Append($character) }
            }
          }
        }
        [Array]::Clear($stream.Buffer, 0, $stream.Buffer.Length)
        if (-not $capture.Capturing) {
          # Keep draining after the capture budget; closing/full pipes must not change worker behaviour.
          $stream.Drain = $stream.Reader.BaseStream.CopyToAsync([IO.Stream]::Null)
          $stream.Done=$true
        } else { $stream.Pending=$stream.Reader.ReadAsync($stream.Buffer, 0, $stream.Buffer.Length) }
      }
    }
    if (@($capture.Streams | Where-Object { -not $_.Done }).Count -eq 0 -and -not $capture.EndReported) {
      $capture.EndReported=$true
      if ($capture.Capturing) { End-WorkerCapture $capture 'capture-ended' }
    }
  } catch {
    End-WorkerCapture $capture 'unavailable'
    foreach ($stream in $capture.Streams) {
      if (-not $stream.Done -and $stream.Pending -and $stream.Pending.IsFaulted) { $null=$stream.Pending.Exception; $stream.Done=$true }
    }
  }
}
function Initialize-WorkerOutput($worker) {
  try {
    $capture = New-WorkerOutput @($worker.StandardOutput, $worker.StandardError)
    Write-SafeProgress 'worker-output' 'capture-started'
    return $capture
  } catch {
    Write-SafeProgress 'worker-output' 'unavailable'
    # Diagnostics are optional. Drain valid pipes even if capture setup failed.
    try { $null=$worker.StandardOutput.BaseStream.CopyToAsync([IO.Stream]::Null) } catch { }
    try { $null=$worker.StandardError.BaseStream.CopyToAsync([IO.Stream]::Null) } catch { }
    return $null
  }
}
function Close-WorkerOutput($capture) {
  if (-not $capture) { return }
  try { Pump-WorkerOutput $capture } catch { }
  foreach ($stream in $capture.Streams) {
    try { $null=$stream.Line.Clear(); [Array]::Clear($stream.Buffer, 0, $stream.Buffer.Length); $stream.Reader.Dispose() } catch { }
    if ($stream.Pending -and $stream.Pending.IsFaulted) { $null=$stream.Pending.Exception }
    if ($stream.Drain -and $stream.Drain.IsFaulted) { $null=$stream.Drain.Exception }
  }
}
""";
}
