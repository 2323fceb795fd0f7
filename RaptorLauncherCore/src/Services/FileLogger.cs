/*
 * Writes timestamped, level-tagged lines to a per-run log file when detailed logging is on, and
 * writes nothing otherwise. Every public logging method funnels into Write, which serializes lines
 * under a lock and swallows I/O errors. Error also raises ErrorLogged whether or not logging is
 * on. Dispose writes a closing line and releases the file.
 */
namespace Raptor.Launcher.Core.Services
{
    /// <summary>
    /// 启动器本地文件日志。
    /// 详细日志关闭时不写文件，Error 仅触发 ErrorLogged 事件。
    /// </summary>
    public sealed class FileLogger : IDisposable
    {
        private readonly object _gate = new();
        private readonly StreamWriter? _writer;

        public FileLogger(string logDir, bool detailedEnabled = true, string? fileName = null)
        {
            DetailedEnabled = detailedEnabled;
            Directory.CreateDirectory(logDir);
            // The default name uses local start time to the second, so two unnamed loggers created
            // in the same second append to the same file.
            fileName ??= $"launcher-{DateTime.Now:yyyyMMdd-HHmmss}.log";
            LogFilePath = Path.Combine(logDir, fileName);

            // 详细关闭时，不打开文件句柄
            if (!DetailedEnabled)
            {
                // LogFilePath is still set here, but the file it names is never created.
                _writer = null;
                return;
            }

            // Append keeps an existing file's contents, and ReadWrite sharing lets other handles
            // read or write it while it is open.
            var stream = new FileStream(
                LogFilePath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite);
            // UTF-8 without a byte-order mark. AutoFlush pushes each line to disk immediately, so
            // a crash loses little.
            _writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false))
            {
                AutoFlush = true
            };

            Info("==== launcher log start ====");
            Info($"pid={Environment.ProcessId} machine={Environment.MachineName}");
        }

        public string LogFilePath { get; }

        /// <summary>是否写入日志文件（INFO/STEP/DETAIL/WARN/ERROR）。</summary>
        public bool DetailedEnabled { get; }

        /// <summary>每次调用 Error 时触发（与详细开关无关）。</summary>
        public event Action<string, Exception?>? ErrorLogged;

        public void Info(string message)
        {
            if (!DetailedEnabled)
            {
                return;
            }

            Write("INFO", message);
        }

        public void Warn(string message)
        {
            if (!DetailedEnabled)
            {
                return;
            }

            Write("WARN", message);
        }

        public void Detail(string message)
        {
            if (!DetailedEnabled)
            {
                return;
            }

            Write("DETAIL", message);
        }

        public void Error(string message, Exception? ex = null)
        {
            try
            {
                ErrorLogged?.Invoke(message, ex);
            }
            catch
            {
                // UI 钩子异常不影响启动器逻辑
            }

            if (!DetailedEnabled)
            {
                return;
            }

            // Order is the message first, then the HTTP detail when present, then the full
            // exception text with its stack trace, each as its own ERROR entry.
            Write("ERROR", message);

            if (ex is LauncherHttpException httpEx && !string.IsNullOrWhiteSpace(httpEx.LogDetail))
            {
                Write("ERROR", httpEx.LogDetail);
            }

            if (ex != null)
            {
                Write("ERROR", ex.ToString());
            }
        }

        public void Step(string step, string? detail = null)
        {
            if (!DetailedEnabled)
            {
                return;
            }

            Write("STEP", string.IsNullOrWhiteSpace(detail) ? step : $"{step} | {detail}");
        }

        private void Write(string level, string message)
        {
            if (_writer == null)
            {
                return;
            }

            // The timestamp is taken before the lock, so under contention lines can land slightly
            // out of time order.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (_gate)
            {
                try
                {
                    _writer.WriteLine(line);
                }
                catch
                {
                    // 日志失败不影响启动器主流程
                }
            }
        }

        public void Dispose()
        {
            if (_writer == null)
            {
                return;
            }

            lock (_gate)
            {
                try
                {
                    // Info re-enters the lock through Write, and C# locks are reentrant on the
                    // same thread, so this doesn't deadlock. After disposal, later writes throw
                    // inside Write and are swallowed, and a second Dispose only repeats that.
                    Info("==== launcher log end ====");
                    _writer.Dispose();
                }
                catch
                {
                    // ignore
                }
            }
        }
    }
}
