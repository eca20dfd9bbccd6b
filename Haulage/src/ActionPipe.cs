using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;

namespace Haulage
{
    /// <summary>
    /// Serves a named pipe in byte mode, one client after another: each line a client writes is an
    /// ActionRequest, and each is answered with one ActionResponse line.
    /// </summary>
    public sealed class ActionPipe : IDisposable
    {
        private readonly string _name;
        private readonly Func<ActionRequest, object?> _handle;
        private readonly Action<string>? _log;
        private readonly object _gate = new();
        private volatile bool _stopped;
        private NamedPipeServerStream? _current;

        public ActionPipe(string name, Func<ActionRequest, object?> handle, Action<string>? log = null)
            => (_name, _handle, _log) = (name, handle, log);

        /// <summary>After a client leaves, wait for the next one; otherwise serving ends with the first client.</summary>
        public bool KeepConnected { get; set; } = true;

        public bool IsConnected => _current?.IsConnected == true;

        /// <summary>Serves until Dispose, or until the first client leaves when not KeepConnected.</summary>
        public void Serve()
        {
            // The next instance is opened before the last one closes, so a client that connects in
            // between is queued for it instead of being dropped with the old one.
            var next = Open();
            while (true)
            {
                using var pipe = next;
                lock (_gate)
                {
                    if (_stopped) break;
                    _current = pipe;
                }
                try { pipe.WaitForConnection(); }
                catch (Exception) when (_stopped) { break; }
                try
                {
                    var reader = new StreamReader(pipe);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    for (string? line; (line = reader.ReadLine()) != null;)
                        writer.WriteLine(Answer(line));
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException) { }
                if (!KeepConnected) break;
                next = Open();
            }
        }

        private NamedPipeServerStream Open() => new(_name, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        /// <summary>An unreadable request, an unknown action or a throwing one answers success false with the message.</summary>
        private string Answer(string line)
        {
            _log?.Invoke("> " + line);
            ActionRequest? request = null;
            string answer;
            try
            {
                request = JsonSerializer.Deserialize<ActionRequest>(line) ?? throw new InvalidDataException("empty request");
                answer = JsonSerializer.Serialize(ActionResponse.CreateSuccess(request.Id, _handle(request)));
            }
            catch (Exception e)
            {
                answer = JsonSerializer.Serialize(ActionResponse.CreateFailure(request?.Id ?? "", e.Message));
            }
            _log?.Invoke("< " + answer);
            return answer;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _stopped = true;
                _current?.Dispose();
            }
        }
    }

    /// <summary>The snake_case parameters of one ActionRequest; a missing required one throws with its name.</summary>
    public sealed class ActionParams
    {
        private readonly Dictionary<string, object>? _values;

        public ActionParams(ActionRequest request) => _values = request.Params;

        public JsonElement? Get(string name) =>
            _values != null && _values.TryGetValue(name, out var v) && v is JsonElement e && e.ValueKind != JsonValueKind.Null ? e : null;

        public JsonElement Need(string name) => Get(name) ?? throw new ArgumentException("missing parameter: " + name);

        public string Text(string name) => Need(name).GetString()!;

        public string? Text(string name, string? fallback) => Get(name)?.GetString() ?? fallback;

        public double Number(string name, double? fallback = null) => Get(name)?.GetDouble() ?? fallback ?? Need(name).GetDouble();

        public bool Flag(string name, bool fallback) => Get(name)?.GetBoolean() ?? fallback;

        public IEnumerable<JsonElement> Items(string name) => Get(name) is { } e ? e.EnumerateArray() : Enumerable.Empty<JsonElement>();

        public List<string> Texts(string name) => Items(name).Select(e => e.GetString()!).ToList();
    }
}
