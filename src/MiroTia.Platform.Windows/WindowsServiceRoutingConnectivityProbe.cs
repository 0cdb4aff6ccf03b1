/*
 * Checks whether an HTTPS host is reachable through the synthetic IPv4 path, stage by stage. The
 * stages are OS resolution, a TCP connect on port 443 to the first returned 198.19.x.x address, a
 * TLS handshake, an HTTP HEAD, and a check of which interface the OS would route through. Each
 * stage reports its name, result, elapsed milliseconds and optional HTTP status through a caller
 * callback whose failures are swallowed. All stages share one linked token bounded by a total
 * timeout, and each also has its own shorter limit. RunWithWarmupRetryAsync wraps one attempt with
 * a single delayed retry when that attempt's TCP stage timed out.
 */
using System.Diagnostics;
using System.Buffers;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace MiroTia.Platform.Windows;

internal sealed class WindowsServiceRoutingConnectivityProbe
{
    /// <summary>
    /// Stage implementations; the constructor substitutes the static socket, SslStream and
    /// HEAD-reading methods below for any of these left null, except the resolver, which has no
    /// default.
    /// </summary>
    private readonly Func<string,CancellationToken,Task<IPAddress[]>> _resolve;
    private readonly Func<IPAddress,CancellationToken,Task<Stream>> _connect;
    private readonly Func<Stream,string,CancellationToken,Task<Stream>> _tls;
    private readonly Func<Stream,string,CancellationToken,Task<int>> _head;
    /// <summary>
    /// Per-stage limit (default 3 s) and the overall limit for one attempt (default 10 s).
    /// </summary>
    private readonly TimeSpan _stageTimeout,_totalTimeout;
    /// <summary>
    /// Replaceable hooks for the route check and the warmup wait; the defaults ask the OS for its
    /// best route and wait with Task.Delay.
    /// </summary>
    internal Func<IPAddress,CancellationToken,Task<string>> RouteInspector{get;set;}=WindowsServiceRoutingRouteInspector.InspectAsync;
    internal Func<TimeSpan,CancellationToken,Task> Warmup{get;set;}=Task.Delay;
    /// <summary>
    /// Warm-retry settings: the warmup wait is capped at WarmupDelay plus one second, and the retry
    /// gets a longer TCP limit and total budget than the first attempt.
    /// </summary>
    internal TimeSpan WarmupDelay{get;set;}=TimeSpan.FromSeconds(3);
    internal TimeSpan WarmTcpTimeout{get;set;}=TimeSpan.FromSeconds(8);
    internal TimeSpan WarmTotalTimeout{get;set;}=TimeSpan.FromSeconds(18);

    internal WindowsServiceRoutingConnectivityProbe(Func<string,CancellationToken,Task<IPAddress[]>> resolve,Func<IPAddress,CancellationToken,Task<Stream>>? connect=null,Func<Stream,string,CancellationToken,Task<Stream>>? tls=null,Func<Stream,string,CancellationToken,Task<int>>? head=null,TimeSpan? stageTimeout=null,TimeSpan? totalTimeout=null)
    {
        _resolve=resolve;
        _connect=connect??ConnectFakeIpAsync;
        _tls=tls??AuthenticateTlsAsync;
        _head=head??ReadHeadResponseAsync;
        _stageTimeout=stageTimeout??TimeSpan.FromSeconds(3);
        _totalTimeout=totalTimeout??TimeSpan.FromSeconds(10);
    }
    /// <summary>
    /// Single attempt using the constructor limits for both the TCP stage and the total; it is true
    /// only when HEAD yields a 2xx status.
    /// </summary>
    internal Task<bool> RunAsync(string host,Func<string,string,long,int?,Task> report,CancellationToken cancellationToken)=>RunAttemptAsync(host,report,_stageTimeout,_totalTimeout,cancellationToken);
    /// <summary>
    /// Runs one attempt, and only if it failed because its tcp stage timed out and the caller has
    /// not cancelled, waits WarmupDelay and runs a second attempt with WarmTcpTimeout and
    /// WarmTotalTimeout. Each event carries an attempt label, initial or warm-retry, plus the
    /// deadline in milliseconds that applied to it, and each attempt is bracketed by pending and
    /// final summary events.
    /// </summary>
    internal async Task RunWithWarmupRetryAsync(string host,Func<string,string,string,long,int?,int,Task> report,CancellationToken cancellationToken)
    {
        // Report errors are discarded here, as in ReportAsync, so a throwing callback cannot stop
        // the sequence.
        async Task ReportAttemptAsync(string attempt,string stage,string result,long duration,int?status,int deadline){try{await report(attempt,stage,result,duration,status,deadline);}catch(Exception){}}
        var tcpTimeout=false;var timer=Stopwatch.StartNew();
        await ReportAttemptAsync("initial","summary","pending",0,null,(int)_totalTimeout.TotalMilliseconds);
        // Forwards initial-attempt events and records whether the tcp stage reported timeout,
        // which is the only trigger for the warm retry.
        Task Collect(string stage,string result,long duration,int?status){tcpTimeout|=stage=="tcp"&&result=="timeout";return ReportAttemptAsync("initial",stage,result,duration,status,(int)_stageTimeout.TotalMilliseconds);}
        bool available;
        // Caller cancellation becomes a false result here so the closing summary is still
        // reported, as cancelled.
        try{available=await RunAsync(host,Collect,cancellationToken);}catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){available=false;}
        await ReportAttemptAsync("initial","summary",cancellationToken.IsCancellationRequested?"cancelled":available?"available":"failed",timer.ElapsedMilliseconds,null,(int)_totalTimeout.TotalMilliseconds);
        // Example: resolution completes, tcp reports timeout after 3 s, and the summary is failed;
        // tcpTimeout is true, so the retry proceeds. A tls failure or a 404 status ends the method
        // here.
        if(available||!tcpTimeout||cancellationToken.IsCancellationRequested)return;
        timer.Restart();await ReportAttemptAsync("warm-retry","warmup","pending",0,null,(int)WarmupDelay.TotalMilliseconds);
        // The wait is capped at WarmupDelay plus one second; a replacement Warmup that hangs or
        // throws ends the method with warmup unavailable and no retry.
        try{await Warmup(WarmupDelay,cancellationToken).WaitAsync(WarmupDelay+TimeSpan.FromSeconds(1),cancellationToken);
        }catch(Exception){await ReportAttemptAsync("warm-retry","warmup",cancellationToken.IsCancellationRequested?"cancelled":"unavailable",timer.ElapsedMilliseconds,null,(int)WarmupDelay.TotalMilliseconds);return;}
        await ReportAttemptAsync("warm-retry","warmup","completed",timer.ElapsedMilliseconds,null,(int)WarmupDelay.TotalMilliseconds);
        timer.Restart();await ReportAttemptAsync("warm-retry","summary","pending",0,null,(int)WarmTotalTimeout.TotalMilliseconds);
        // Warm-retry events report WarmTcpTimeout as the deadline for the tcp stage and the
        // ordinary stage limit for all others.
        Task CollectWarm(string stage,string result,long duration,int?status)=>ReportAttemptAsync("warm-retry",stage,result,duration,status,(int)(stage=="tcp"?WarmTcpTimeout:_stageTimeout).TotalMilliseconds);
        try{available=await RunAttemptAsync(host,CollectWarm,WarmTcpTimeout,WarmTotalTimeout,cancellationToken);}catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){available=false;}
        await ReportAttemptAsync("warm-retry","summary",cancellationToken.IsCancellationRequested?"cancelled":available?"available":"failed",timer.ElapsedMilliseconds,null,(int)WarmTotalTimeout.TotalMilliseconds);
    }
    /// <summary>
    /// Runs the stages in order and returns false at the first failed stage. Within a stage, a
    /// failure while neither the caller nor the total budget has cancelled is reported as timeout
    /// or failed. Once the total budget expires, the exception falls to the outer catch and the
    /// attempt returns false without a stage report. Caller cancellation is the only exception that
    /// escapes.
    /// </summary>
    private async Task<bool> RunAttemptAsync(string host,Func<string,string,long,int?,Task> report,TimeSpan tcpTimeout,TimeSpan totalTimeout,CancellationToken cancellationToken)
    {
        // A host that fails the name check returns false before any stage runs or reports.
        if(!IsSafeHost(host))return false;
        // Linked to the caller token, so either caller cancellation or the total timeout stops
        // every stage given total.Token.
        var total=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            total.CancelAfter(totalTimeout);
            var timer=Stopwatch.StartNew();
            IPAddress[] addresses;
            // WaitAsync applies the stage limit even if the resolver ignores its token.
            try{addresses=await _resolve(host,total.Token).WaitAsync(_stageTimeout,total.Token);}
            catch(Exception error) when(!cancellationToken.IsCancellationRequested&&!total.Token.IsCancellationRequested)
            {await ReportAsync(report,"os-resolver",error is TimeoutException or OperationCanceledException?"timeout":"failed",timer.ElapsedMilliseconds);return false;}
            await ReportAsync(report,"os-resolver",addresses.Length==0?"failed":"completed",timer.ElapsedMilliseconds);if(addresses.Length==0)return false;
            // Only a 198.19.x.x IPv4 address is probed; if the resolver returned none, the attempt
            // ends false with no further report.
            var address=addresses.FirstOrDefault(IsSyntheticIpv4);if(address is null)return false;
            timer.Restart();
            Stream tcp;
            // TCP uses the tcpTimeout argument instead of the stage limit, which is how the warm
            // retry gets a longer connect window.
            try{tcp=await OpenStreamAsync(token=>_connect(address,token),total.Token,tcpTimeout);}
            catch(Exception error) when(!cancellationToken.IsCancellationRequested&&!total.Token.IsCancellationRequested)
            {await ReportAsync(report,"tcp",error is TimeoutException or OperationCanceledException?"timeout":"failed",timer.ElapsedMilliseconds);return false;}
            await ReportAsync(report,"tcp","completed",timer.ElapsedMilliseconds);
            // The TCP stream is disposed here on every exit, because the TLS stream is created to
            // leave it open.
            using(tcp)
            {
                timer.Restart();Stream opened;
                try{opened=await OpenStreamAsync(token=>_tls(tcp,host,token),total.Token);}
                catch(Exception error) when(!cancellationToken.IsCancellationRequested&&!total.Token.IsCancellationRequested)
                {await ReportAsync(report,"tls",error is TimeoutException or OperationCanceledException?"timeout":"failed",timer.ElapsedMilliseconds);return false;}
                using var tls=opened;
                await ReportAsync(report,"tls","completed",timer.ElapsedMilliseconds);timer.Restart();
                int status;
                try{status=await _head(tls,host,total.Token).WaitAsync(_stageTimeout,total.Token);}
                catch(Exception error) when(!cancellationToken.IsCancellationRequested&&!total.Token.IsCancellationRequested)
                {await ReportAsync(report,"http-head",error is TimeoutException or OperationCanceledException?"timeout":"failed",timer.ElapsedMilliseconds);return false;}
                // Any status outside 200 to 299, such as 301 or 404, is reported as
                // invalid-response and makes the attempt return false, but the route check still
                // runs.
                var http=status>=200&&status<300?"response":"invalid-response";
                await ReportAsync(report,"http-head",http,timer.ElapsedMilliseconds,status);
                // The route check gets its own stage-limited token, and its outcome is only
                // reported, never changing the return value.
                using var routeStage=CancellationTokenSource.CreateLinkedTokenSource(total.Token);
                routeStage.CancelAfter(_stageTimeout);
                timer.Restart();
                string route;
                // A timeout or error here becomes a route result of timeout or unavailable rather
                // than ending the attempt.
                try{route=await RouteInspector(address,routeStage.Token).WaitAsync(_stageTimeout,total.Token);}
                catch(Exception error) when(!cancellationToken.IsCancellationRequested&&!total.Token.IsCancellationRequested)
                {route=error is TimeoutException or OperationCanceledException?"timeout":"unavailable";}
                await ReportAsync(report,"fakeip-route",route,timer.ElapsedMilliseconds);
                return http=="response";
            }
        }
        catch(Exception error)when(!(error is OperationCanceledException&&cancellationToken.IsCancellationRequested)){return false;}
        finally{total.Cancel();total.Dispose();}
    }
    /// <summary>
    /// Starts an open operation under a token that cancels after the given timeout, or the stage
    /// limit if none is given, and waits no longer than that. If waiting fails after the operation
    /// started, the still-running task gets a continuation. That continuation disposes the stream
    /// if the task later completes and observes the exception if it faults, so a late connection
    /// does not leak.
    /// </summary>
    private async Task<Stream> OpenStreamAsync(Func<CancellationToken,Task<Stream>> open,CancellationToken cancellationToken,TimeSpan? timeout=null)
    {
        var limit=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            limit.CancelAfter(timeout??_stageTimeout);
            Task<Stream>? pending=null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // open receives limit.Token, which the finally cancels on every exit, so a late
                // open is told to stop.
                pending=open(limit.Token);
                return await pending.WaitAsync(timeout??_stageTimeout,cancellationToken);
            }
            catch when(pending!=null)
            {
                pending.ContinueWith(task=>{
                    if(task.Status==TaskStatus.RanToCompletion)
                    {
                        try{task.Result.Dispose();}catch(Exception){}
                    }else if(task.IsFaulted)_=task.Exception;
                },CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
                throw;
            }
            finally{limit.Cancel();}
        }
        finally{limit.Dispose();}
    }
    private static async Task ReportAsync(Func<string,string,long,int?,Task> report,string stage,string result,long duration,int? status=null)
    {try{await report(stage,result,duration,status);}catch(Exception){/* telemetry must not affect the probe result */}}
    internal static bool IsSyntheticIpv4(IPAddress address)
    {
        var b=address.GetAddressBytes();
        return address.AddressFamily==AddressFamily.InterNetwork&&b[0]==198&&b[1]==19;
    }
    private static bool IsSafeHost(string host)=>host.Length is > 0 and <= 253&&Uri.CheckHostName(host)==UriHostNameType.Dns&&host.All(c=>c is (>='a'and<='z')or(>='0'and<='9')or('-'or'.'));
    private static async Task<Stream> ConnectFakeIpAsync(IPAddress address,CancellationToken cancellationToken)
    {
        // Refuses any other address, so the default connector dials port 443 only on a synthetic
        // address.
        if(!IsSyntheticIpv4(address))throw new InvalidOperationException("The probe requires synthetic IPv4.");
        var socket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp){NoDelay=true};
        // The NetworkStream owns the socket; if the connect fails, no stream exists yet, so the
        // socket is disposed here.
        try{await socket.ConnectAsync(new IPEndPoint(address,443),cancellationToken);return new NetworkStream(socket,true);}
        catch{socket.Dispose();throw;}
    }
    internal static SslClientAuthenticationOptions BuildTlsOptions(string host)
    {
        if(!IsSafeHost(host))throw new ArgumentException("Invalid probe host.",nameof(host));
        // SslProtocols.None lets the operating system choose the protocol version, and ALPN offers
        // only HTTP/1.1 to match the plain-text HEAD request sent afterwards.
        return new SslClientAuthenticationOptions{TargetHost=host,EnabledSslProtocols=SslProtocols.None,ApplicationProtocols=[SslApplicationProtocol.Http11]};
    }
    private static async Task<Stream> AuthenticateTlsAsync(Stream stream,string host,CancellationToken cancellationToken)
    {
        // The inner TCP stream stays open so RunAttemptAsync's using block owns it; the SslStream
        // is disposed here only when authentication fails.
        var tls=new SslStream(stream,leaveInnerStreamOpen:true);
        try{await tls.AuthenticateAsClientAsync(BuildTlsOptions(host),cancellationToken);return tls;}
        catch{tls.Dispose();throw;}
    }
    /// <summary>
    /// Sends a HEAD request with Connection: close, then reads into a fixed 8192-byte buffer until
    /// a complete header block carrying a final status arrives, and returns that status.
    /// </summary>
    internal static async Task<int> ReadHeadResponseAsync(Stream stream,string host,CancellationToken cancellationToken)
    {
        if(!IsSafeHost(host))throw new ArgumentException("Invalid probe host.",nameof(host));
        var request=Encoding.ASCII.GetBytes($"HEAD / HTTP/1.1\r\nHost: {host}\r\nConnection: close\r\nUser-Agent: CymetorRoutingProbe/1\r\n\r\n");
        await stream.WriteAsync(request,cancellationToken);await stream.FlushAsync(cancellationToken);
        // length counts bytes received so far; offset marks the start of the first header block
        // not yet parsed and moves past informational responses.
        var header=new byte[8192];var length=0;var offset=0;
        while(length<header.Length)
        {
            var read=await stream.ReadAsync(header.AsMemory(length),cancellationToken);
            // The peer closing before a final status is treated as an error.
            if(read==0)throw new IOException("Incomplete HTTP response.");
            length+=read;
            while(offset<length)
            {
                // No blank line yet means the block is incomplete, so the outer loop reads more.
                var headerEnd=header.AsSpan(offset,length-offset).IndexOf("\r\n\r\n"u8);
                if(headerEnd<0)break;
                var statusLineEnd=header.AsSpan(offset,headerEnd).IndexOf("\r\n"u8);
                var statusLine=Encoding.ASCII.GetString(header,offset,statusLineEnd<0?headerEnd:statusLineEnd);
                var fields=statusLine.Split(' ',3);
                // The status line must be HTTP/1.0 or HTTP/1.1 followed by exactly three digits in
                // 100 to 599. For example, HTTP/1.1 404 Not Found returns 404, while HTTP/2 200 or
                // HTTP/1.1 20 throws.
                if(fields.Length<2||fields[0]is not("HTTP/1.0"or"HTTP/1.1")||fields[1].Length!=3||!int.TryParse(fields[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var status)||status<100||status>599)throw new FormatException("Invalid HTTP response.");
                // A final status returns at once; any body that follows is never read.
                if(status>=200)return status;
                if(status==101)throw new FormatException("Unexpected protocol upgrade.");
                // Other 1xx responses are skipped. For HTTP/1.1 100 Continue followed by HTTP/1.1
                // 204 No Content, offset moves past the first block's blank line and the loop
                // returns 204.
                offset+=headerEnd+4;
            }
        }
        // Reached when the buffer fills without a complete header block carrying a final status.
        throw new FormatException("HTTP headers exceed the probe limit.");
    }
}
