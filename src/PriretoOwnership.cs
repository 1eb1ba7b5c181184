using System.Collections.Generic;
using System.IO;

/// <summary>
/// The board ids one character owns, kept in a text file with one id per line. A missing file
/// means nothing is owned; a file that exists but cannot be read throws from the constructor.
/// </summary>
internal sealed class PriretoOwnership
{
    private readonly string path;
    private readonly List<string> owned = new List<string>();

    internal PriretoOwnership(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path))
        {
            string id = line.Trim();
            // Blank lines and repeated ids are skipped.
            if (id.Length > 0 && !owned.Contains(id)) owned.Add(id);
        }
    }

    internal bool Has(string id)
    {
        return id != null && owned.Contains(id);
    }

    /// <summary>
    /// Saves the file at once, creating its folder. A failed save throws and leaves the id not
    /// owned, so the caller can undo the charge.
    /// </summary>
    internal void Add(string id)
    {
        if (owned.Contains(id)) return;
        List<string> saved = new List<string>(owned);
        saved.Add(id);
        string folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllLines(path, saved);
        // Kept in memory only after the write succeeded.
        owned.Add(id);
    }
}
