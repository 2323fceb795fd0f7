using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Raptor.Launcher.Core.Services;

namespace Raptor.Launcher;

/// <summary>
/// 启动器侧：游戏令牌命名管道（<see cref="SingleInstance.TokenPipeNameForChannel"/>）。
///
/// 协议：UTF-8，每行一个 JSON 对象，双向相同；游戏保持连接以接收推送，可同时连接多个。
///   游戏 -> 启动器 {"type":"getToken"}
///                  回 {"type":"token","token":"..."|null,"generation":N}
///   游戏 -> 启动器 {"type":"updateToken","token":"...","profile":"&lt;base64 会话档案，可省略&gt;"}
///                  回 {"type":"updateTokenResult","ok":true|false}（交给 applyUpdate 的结果）
///   启动器 -> 游戏 {"type":"token","token":"...","generation":N}（PublishTokenUpdate 推送给所有已连接的游戏）
/// 无法解析或未知 type 的行被忽略。
/// </summary>
public sealed class GameTokenIpcServer : IDisposable
{
    public sealed record TokenSnapshot(string? Token, long Generation);

    private readonly string _pipeName;
    private readonly FileLogger _log;
    private readonly Func<TokenSnapshot> _snapshot;
    private readonly Func<string, string?, bool> _applyUpdate;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Connection> _connections = new();

    public GameTokenIpcServer(string channel, FileLogger log, Func<TokenSnapshot> snapshot, Func<string, string?, bool> applyUpdate)
    {
        _pipeName = SingleInstance.TokenPipeNameForChannel(channel);
        _log = log;
        _snapshot = snapshot;
        _applyUpdate = applyUpdate;
    }

    public void Start()
    {
        _log.Info("TokenIpc listen pipe=" + _pipeName);
        _ = Task.Run(AcceptLoopAsync);
    }

    public void PublishTokenUpdate(string token, long generation)
    {
        var line = JsonSerializer.Serialize(new { type = "token", token, generation });
        Connection[] connections;
        lock (_connections)
        {
            connections = _connections.ToArray();
        }

        _log.Info($"TokenIpc publish generation={generation} games={connections.Length}");
        foreach (var connection in connections)
        {
            _ = connection.SendAsync(line);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        lock (_connections)
        {
            foreach (var connection in _connections)
            {
                connection.Pipe.Dispose();
            }
            _connections.Clear();
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                _ = ServeAsync(new Connection(pipe));
            }
            catch (Exception ex)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                if (_cts.IsCancellationRequested)
                {
                    break;
                }

                // 管道异常：短暂退让后继续监听，避免空转。
                _log.Warn("TokenIpc accept failed: " + ex.Message);
                try { await Task.Delay(200, _cts.Token).ConfigureAwait(false); } catch { }
            }
        }
    }

    private async Task ServeAsync(Connection connection)
    {
        lock (_connections)
        {
            _connections.Add(connection);
        }

        try
        {
            using var reader = new StreamReader(connection.Pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            while (await reader.ReadLineAsync(_cts.Token).ConfigureAwait(false) is { } line)
            {
                var reply = Handle(line);
                if (reply != null)
                {
                    await connection.SendAsync(reply).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _log.Warn("TokenIpc connection closed: " + ex.Message);
        }
        catch
        {
            // Dispose 中断读取
        }
        finally
        {
            lock (_connections)
            {
                _connections.Remove(connection);
            }
            await connection.Pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    private string? Handle(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            switch (type)
            {
                case "getToken":
                    var snapshot = _snapshot();
                    return JsonSerializer.Serialize(new { type = "token", token = snapshot.Token, generation = snapshot.Generation });
                case "updateToken":
                    var token = root.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString() : null;
                    var profile = root.TryGetProperty("profile", out var pf) && pf.ValueKind == JsonValueKind.String ? pf.GetString() : null;
                    var ok = !string.IsNullOrWhiteSpace(token) && _applyUpdate(token, profile);
                    _log.Info($"TokenIpc update from game ok={ok} profile={(string.IsNullOrWhiteSpace(profile) ? "no" : "yes")}");
                    return JsonSerializer.Serialize(new { type = "updateTokenResult", ok });
                default:
                    return null;
            }
        }
        catch (JsonException)
        {
            _log.Warn("TokenIpc ignored malformed line");
            return null;
        }
    }

    private sealed class Connection(NamedPipeServerStream pipe)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public NamedPipeServerStream Pipe { get; } = pipe;

        /// <summary>回复与推送可能并发，逐行串行写出；写失败（游戏已断开）由读循环收尾。</summary>
        public async Task SendAsync(string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json + "\n");
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await Pipe.WriteAsync(bytes).ConfigureAwait(false);
                await Pipe.FlushAsync().ConfigureAwait(false);
            }
            catch
            {
                // 游戏已断开
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}
