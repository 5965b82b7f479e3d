using System.IO;

/// <summary>
/// Appends one line per Add to a log file, the items separated by tabs; a null item is written
/// empty. The file is opened for append on each call, which a hidden file allows.
/// </summary>
public class Record
{
    private string mFileName;

    public Record(string fileName)
    {
        mFileName = fileName;
    }

    public void Add(params string[] items)
    {
        using (StreamWriter writer = new StreamWriter(mFileName, true))
        {
            writer.WriteLine(string.Join("\t", items));
        }
    }
}
