// Replacement for the Rxns library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Rxns.Hosting;
using Rxns.Interfaces;

namespace Rxns.Playback
{
    /// <summary>
    /// Turns a recorded message into one line of text and back.
    /// </summary>
    public interface IStringCodec
    {
        string Encode(object item);
        object Decode(Type type, string text);
    }

    public interface ITapeRepository
    {
        /// <summary>
        /// Opens the named tape, creating it when it does not exist. Items are only recorded
        /// while the last value of isRecording is true; null records everything.
        /// </summary>
        ITape GetOrCreate(string name, IStringCodec codec = null, IObservable<bool> isRecording = null);
    }

    public interface ITape
    {
        string Name { get; }
        ITapeSource Source { get; }
    }

    public interface ITapeSource
    {
        /// <summary>
        /// Plays back every recorded item in the order it was recorded, then completes.
        /// </summary>
        IObservable<RecordedRxn> Contents { get; }
        IRecording StartRecording();
    }

    public interface IRecording : IDisposable
    {
        void Record(IRxn item);
        void FlushNow();
    }

    public class RecordedRxn
    {
        public DateTime At { get; set; }
        public IRxn Recorded { get; set; }
    }

    /// <summary>
    /// Keeps each tape as a file with one JSON line per recorded item.
    /// </summary>
    public class FileSystemTapeRepository : ITapeRepository
    {
        private readonly IFileSystemService _fs;
        private readonly IAppStatusCfg _cfg;
        private readonly IStringCodec _codec;

        public FileSystemTapeRepository(IFileSystemService fs, IAppStatusCfg cfg, IStringCodec codec)
        {
            _fs = fs;
            _cfg = cfg;
            _codec = codec;
        }

        public ITape GetOrCreate(string name, IStringCodec codec = null, IObservable<bool> isRecording = null)
        {
            var path = Path.IsPathRooted(name) || string.IsNullOrEmpty(_cfg.AppRoot) ? name : Path.Combine(_cfg.AppRoot, name);
            if (!_fs.ExistsFile(path))
                _fs.AppendLines(path, new string[0]);

            return new Tape(name, new FileTapeSource(_fs, path, codec ?? _codec, isRecording));
        }
    }

    /// <summary>
    /// Keeps tapes in memory for the life of the process.
    /// </summary>
    public class InMemoryTapeRepo : ITapeRepository
    {
        private readonly Dictionary<string, ITape> _tapes = new Dictionary<string, ITape>();

        public ITape GetOrCreate(string name, IStringCodec codec = null, IObservable<bool> isRecording = null)
        {
            lock (_tapes)
            {
                if (!_tapes.TryGetValue(name, out var tape))
                    _tapes[name] = tape = new Tape(name, new InMemoryTapeSource(isRecording));
                return tape;
            }
        }
    }

    public class Tape : ITape
    {
        public string Name { get; }
        public ITapeSource Source { get; }

        public Tape(string name, ITapeSource source)
        {
            Name = name;
            Source = source;
        }
    }

    /// <summary>
    /// Follows the isRecording switch; records everything when there is none.
    /// </summary>
    public abstract class Recording : IRecording
    {
        private readonly IDisposable _switch;
        private bool _isOn = true;

        protected Recording(IObservable<bool> isRecording)
        {
            if (isRecording != null)
            {
                _isOn = false;
                _switch = isRecording.Subscribe(on => _isOn = on);
            }
        }

        public void Record(IRxn item)
        {
            if (_isOn && item != null)
                Write(new RecordedRxn { At = DateTime.Now, Recorded = item });
        }

        protected abstract void Write(RecordedRxn item);

        public virtual void FlushNow()
        {
        }

        public virtual void Dispose()
        {
            _switch?.Dispose();
        }
    }

    public class InMemoryTapeSource : ITapeSource
    {
        private readonly List<RecordedRxn> _items = new List<RecordedRxn>();
        private readonly IObservable<bool> _isRecording;

        public InMemoryTapeSource(IObservable<bool> isRecording)
        {
            _isRecording = isRecording;
        }

        public IObservable<RecordedRxn> Contents => Observable.Defer(() =>
        {
            lock (_items)
                return Observable.ToObservable(_items.ToArray());
        });

        public IRecording StartRecording()
        {
            return new ListRecording(_items, _isRecording);
        }

        private class ListRecording : Recording
        {
            private readonly List<RecordedRxn> _items;

            public ListRecording(List<RecordedRxn> items, IObservable<bool> isRecording) : base(isRecording)
            {
                _items = items;
            }

            protected override void Write(RecordedRxn item)
            {
                lock (_items)
                    _items.Add(item);
            }
        }
    }

    public class FileTapeSource : ITapeSource
    {
        private readonly IFileSystemService _fs;
        private readonly string _path;
        private readonly IStringCodec _codec;
        private readonly IObservable<bool> _isRecording;

        public FileTapeSource(IFileSystemService fs, string path, IStringCodec codec, IObservable<bool> isRecording)
        {
            _fs = fs;
            _path = path;
            _codec = codec;
            _isRecording = isRecording;
        }

        public IObservable<RecordedRxn> Contents => Observable.Defer(() => Observable.ToObservable(
            _fs.ReadLines(_path)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => JsonConvert.DeserializeObject<TapeLine>(l))
                .Select(l => new RecordedRxn { At = l.At, Recorded = (IRxn)_codec.Decode(Type.GetType(l.Type, true), l.Json) })));

        public IRecording StartRecording()
        {
            return new FileRecording(this, _isRecording);
        }

        private class TapeLine
        {
            public DateTime At { get; set; }
            public string Type { get; set; }
            public string Json { get; set; }
        }

        private class FileRecording : Recording
        {
            private readonly FileTapeSource _tape;
            private readonly List<string> _pending = new List<string>();

            public FileRecording(FileTapeSource tape, IObservable<bool> isRecording) : base(isRecording)
            {
                _tape = tape;
            }

            protected override void Write(RecordedRxn item)
            {
                var line = JsonConvert.SerializeObject(new TapeLine
                {
                    At = item.At,
                    Type = item.Recorded.GetType().FullName + ", " + item.Recorded.GetType().Assembly.GetName().Name,
                    Json = _tape._codec.Encode(item.Recorded)
                });
                lock (_pending)
                    _pending.Add(line);
            }

            public override void FlushNow()
            {
                string[] lines;
                lock (_pending)
                {
                    lines = _pending.ToArray();
                    _pending.Clear();
                }
                if (lines.Length > 0)
                    _tape._fs.AppendLines(_tape._path, lines);
            }

            public override void Dispose()
            {
                FlushNow();
                base.Dispose();
            }
        }
    }
}
