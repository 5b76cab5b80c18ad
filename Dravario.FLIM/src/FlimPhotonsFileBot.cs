/*
 * Keeps an open D7FileReader and its millisecond index in step with the file name in FileNameRef.
 * Each run resolves the full path and size and returns early when neither changed. Otherwise it
 * opens the new reader before disposing the old one, then loads the whole "/photons/ms" dataset
 * into MsIndex when the file has it.
 */
using Avalonia.Media;
using Dravario.Base.D7;
using Dravario.Base.Forky;

namespace Dravario.FLIM;

internal class FlimPhotonsFileBot : ForkyBot, IDisposable
{
    public ForkyRef<string> FileNameRef { get; init; } = new();
    public ForkyVar<string> FilePath { get; init; } = new(); 
    public ForkyVar<ulong> FileSize { get; init; } = new(); 
    public ForkyMem<ulong> MsIndex { get; init; } = new(0);

    public ForkyVar<D7FileReader?> FileReader { get; init; } = new();

    protected override async Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        await Task.Run(() => RunImpl(cancellationToken), cancellationToken);
    }
    
    private void RunImpl(CancellationToken cancellationToken)
    {
        // No file name releases both the reader and the index.
        if (FileNameRef.Value == null)
        {
            FileReader.Value?.Dispose();
            FileReader.Value = null;
            MsIndex.Return();
            return;
        }
        
        var oldFilePathVersion = FilePath.Version;
        FilePath.Value = Path.GetFullPath(FileNameRef.Value);
        var info = new FileInfo(FilePath.Value);
        var oldFileSizeVersion = FileSize.Version;
        FileSize.Value = (ulong)info.Length;
        
        // to avoid updating to equal values the version is checked
        if (oldFileSizeVersion == FileSize.Version
            && oldFilePathVersion == FilePath.Version)
        {
            return;
        }
        
        // Checked before opening, so a cancelled run keeps the previous reader in place.
        if(cancellationToken.IsCancellationRequested) return;
        
        var newFileReader = new D7FileReader(FilePath.Value, "", "");
        
        FileReader.Value?.Dispose();
        FileReader.Value = newFileReader;
        MsIndex.Return();
        
        if(cancellationToken.IsCancellationRequested) return;
        
        if (newFileReader.Datasets.TryGetValue("/photons/ms", out var dataset))
        {
            // The item count is cast to int; on a failed read the rented buffer is returned before
            // the exception propagates.
            MsIndex.Rent((int)dataset.Items);
            try
            {
                newFileReader.Read<ulong>(dataset.Name, 0, MsIndex.Value);
            }
            catch
            {
                MsIndex.Return();
                throw;
            }
        }
    }

    private int disposed_ = 0;
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        // Only the first call releases anything.
        if (Interlocked.Increment(ref disposed_) != 1) return;

        MsIndex.Return();
        FileReader.Value?.Dispose();
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
