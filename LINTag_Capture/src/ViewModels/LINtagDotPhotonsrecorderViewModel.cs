/*
 * Records the client's tag packs into HDF5 files. The DataReceived handler pushes each pack into a
 * bounded queue, and a background writer thread drains it into time and channel lists. When
 * chunking is on and ChunkTime seconds have passed, the lists are written as one file and emptied.
 * Turning IsRecording on creates a new queue and writer, and turning it off completes the queue
 * and waits for the writer's last file. A full queue drops the pack and sets both overflow flags.
 * Counts and the file number reach the UI through the dispatcher.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Dravario.DAQ.LINTagV1;
using LINTag_Capture.Configuration;
using PureHDF;

namespace LINTag_Capture.ViewModels;

/// <summary>
/// Records the device's tag stream to .photons files (HDF5): /photons/time (ps), /photons/channel
/// (0..15, 8..15 falling edges) and /photons/ms (the index of the first tag of each millisecond).
/// The client's tag packs go through a bounded queue to a writer thread; a full queue drops the
/// pack and sets the overflow flags.
/// </summary>
public partial class LINtagDotPhotonsrecorderViewModel : ViewModelBase
{
    public const int QueueCapacity = 1000;

    private readonly IClient _client;
    private readonly LINTagState _state;
    private BlockingCollection<DataPack>? _queue;
    private Thread? _writer;

    /// <summary>The recording's path; "--" is none. With a file number, each file name carries it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStartRecording))]
    private string _filePath = "--";
    [ObservableProperty] private int? _fileNumber;
    [ObservableProperty] private bool _isRecording;
    /// <summary>Seconds a file, when ChunkRecord is set.</summary>
    [ObservableProperty] private int _chunkTime = 60;
    [ObservableProperty] private bool _chunkRecord;
    [ObservableProperty] private bool _recoverAfterConnectionLoss;
    [ObservableProperty] private long? _filePhotonCount;
    [ObservableProperty] private DateTime? _fileRecordingStarted;
    [ObservableProperty] private bool _isOverflow;

    public LINtagDotPhotonsrecorderViewModel()
    {
        _client = Ioc.Default.GetRequiredService<IClient>();
        _state = Ioc.Default.GetRequiredService<LINTagState>();
        _client.DataReceived += (_, pack) => Enqueue(pack);
        _client.ClientConnected += (_, uri) =>
        {
            OnPropertyChanged(nameof(CanStartRecording));
            // A null URI means the connection was lost. Recording stops unless
            // RecoverAfterConnectionLoss is set; in that case the writer keeps waiting for packs.
            if (uri == null && IsRecording && !RecoverAfterConnectionLoss)
                IsRecording = false;
        };
    }

    /// <summary>
    /// Both an empty path and the "--" placeholder count as having no path.
    /// </summary>
    public bool CanStartRecording => FilePath is not ("--" or "") && _client.ControlConnected;

    public int QueuedPackCount => _queue?.Count ?? 0;

    [RelayCommand]
    public async Task Browse()
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window == null) return;
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { DefaultExtension = "photons" });
        if (file != null)
            FilePath = file.Path.LocalPath;
    }

    partial void OnIsRecordingChanged(bool value)
    {
        if (value)
        {
            IsOverflow = false;
            _queue = new BlockingCollection<DataPack>(QueueCapacity);
            var queue = _queue;
            // The writer gets the local queue, so it drains only the queue of its own recording.
            _writer = new Thread(() => Write(queue)) { IsBackground = true, Name = "photons recorder" };
            _writer.Start();
        }
        else
        {
            _queue?.CompleteAdding();
            // Join blocks until the writer has drained the queue and written the final file.
            _writer?.Join();
            _queue = null;
        }
    }

    private void Enqueue(DataPack pack)
    {
        // The field is read once into a local because stopping sets it to null from another
        // thread.
        var queue = _queue;
        if (queue == null || queue.IsAddingCompleted) return;
        try
        {
            // TryAdd does not wait. It fails when QueueCapacity packs are already queued.
            if (queue.TryAdd(pack)) return;
        }
        catch (InvalidOperationException)
        {
            return; // the recording just stopped
        }
        _state.RecorderOverflow = true;
        Dispatcher.UIThread.Post(() => IsOverflow = true);
    }

    /// <summary>The path of file number n: "run.photons" becomes "run_0003.photons".</summary>
    internal static string NumberedPath(string path, int? number)
    {
        // A path without an extension gets ".photons" first, so "run" with number 3 becomes
        // "run_0003.photons". D4 pads the number to four digits.
        if (Path.GetExtension(path) == "") path += ".photons";
        return number is int n
            ? Path.Combine(Path.GetDirectoryName(path) ?? "", $"{Path.GetFileNameWithoutExtension(path)}_{n:D4}{Path.GetExtension(path)}")
            : path;
    }

    private void Write(BlockingCollection<DataPack> queue)
    {
        var times = new List<ulong>();
        var channels = new List<byte>();
        var started = DateTime.Now;
        // The writer runs off the UI thread, so bound properties are set through posted actions.
        Dispatcher.UIThread.Post(() => { FileRecordingStarted = started; FilePhotonCount = 0; });
        foreach (var pack in queue.GetConsumingEnumerable())
        {
            for (var i = 0; i < pack.Count; i++)
            {
                times.Add(DataPack.TimePs(pack[i]));
                channels.Add((byte)DataPack.Channel(pack[i]));
            }
            // The count is captured per pack, so the posted action shows this value and not a
            // later list size.
            var count = times.Count;
            Dispatcher.UIThread.Post(() => FilePhotonCount = count);
            // The chunk check runs only after a pack arrives, so a file can run past ChunkTime
            // until the next pack comes.
            if (ChunkRecord && (DateTime.Now - started).TotalSeconds >= ChunkTime)
            {
                WriteFile(times, channels);
                started = DateTime.Now;
                Dispatcher.UIThread.Post(() => { FileRecordingStarted = started; FilePhotonCount = 0; });
            }
        }
        // The remaining tags are written once the queue completes. With no tags, this writes a
        // file with empty datasets.
        WriteFile(times, channels);
    }

    /// <summary>Writes one file and empties the lists; the file number moves on.</summary>
    private void WriteFile(List<ulong> times, List<byte> channels)
    {
        // The number is read once, so the path and the later increment refer to the same file.
        var number = FileNumber;
        var path = NumberedPath(FilePath, number);
        var ms = new List<ulong>();
        if (times.Count > 0)
        {
            var first = times[0];
            for (var i = 0; i < times.Count; i++)
                while ((ulong)ms.Count <= (times[i] - first) / 1_000_000_000)
                    ms.Add((ulong)i);
        }
        new H5File
        {
            ["photons"] = new H5Group
            {
                ["time"] = times.ToArray(),
                ["channel"] = channels.ToArray(),
                ["ms"] = ms.ToArray(),
            },
        }.Write(path);
        times.Clear();
        channels.Clear();
        // The number moves on only if FileNumber was not changed in the meantime. A null number
        // stays null.
        Dispatcher.UIThread.Post(() => { if (FileNumber == number && number != null) FileNumber = number + 1; });
    }
}
