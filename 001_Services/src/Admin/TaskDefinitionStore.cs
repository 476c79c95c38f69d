/*
 * Persists StoredTask records as indented JSON, one file per task name, in a folder that defaults
 * to Tasks under the common application data folder. Save writes through a temporary file, Get and
 * Remove address one file by its sanitized name, and LoadAll returns every readable record whose
 * name the policy knows. LoadAll's list is what TaskRepair works from.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Definitions;

namespace Services.Admin
{
  /// <summary>
  /// The exact task definitions the machine-level admin service put
  /// on the box, one file each under ProgramData: the source that
  /// repairs are made from.
  /// </summary>
  public class StoredTask
  {
    public string Name { get; set; }
    public string Xml { get; set; }
    public string Account { get; set; }
    public string Sid { get; set; }
    public string Exe { get; set; }
    public string Args { get; set; }
    public DateTime SavedUtc { get; set; }
  }

  public class TaskDefinitionStore
  {
    public string Folder { get; set; } = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      "DraleRel", "Tasks");

    private static string FileName(string name)
    {
      // Every character other than a letter, digit, space or hyphen becomes an underscore. So 'My
      // Task/Daily' maps to 'My Task_Daily.json', and distinct names can share a file.
      return new string(name.Select(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' ? c : '_').ToArray()) + ".json";
    }

    public void Save(StoredTask t)
    {
      Directory.CreateDirectory(Folder);
      var path = Path.Combine(Folder, FileName(t.Name));
      // Content goes to .tmp first, and that name doesn't match LoadAll's *.json filter, so a
      // half-written file is never loaded. Save has no catch, so IO errors reach the caller.
      var tmp = path + ".tmp";
      File.WriteAllText(tmp, JsonConvert.SerializeObject(t, Formatting.Indented));
      if (File.Exists(path)) File.Delete(path);
      File.Move(tmp, path);
    }

    public StoredTask Get(string name)
    {
      try
      {
        var path = Path.Combine(Folder, FileName(name));
        if (!File.Exists(path)) return null;
        var t = JsonConvert.DeserializeObject<StoredTask>(File.ReadAllText(path));
        // The name check rejects a file written for another name that maps to the same file name.
        return t != null && t.Name == name ? t : null;
      }
      catch (Exception) { return null; }
    }

    public void Remove(string name)
    {
      try
      {
        var path = Path.Combine(Folder, FileName(name));
        if (File.Exists(path)) File.Delete(path);
      }
      catch (Exception) { }
    }

    public List<StoredTask> LoadAll()
    {
      var list = new List<StoredTask>();
      try
      {
        if (!Directory.Exists(Folder)) return list;
        foreach (var f in Directory.GetFiles(Folder, "*.json"))
        {
          try
          {
            // A file that fails to read or parse is skipped on its own. A missing folder, or a
            // failure listing it, gives an empty or partial list.
            var t = JsonConvert.DeserializeObject<StoredTask>(File.ReadAllText(f));
            // only task names the policy knows go into the repair path
            if (t != null && AdminPolicy.IsKnownTask(t.Name))
              list.Add(t);
          }
          catch (Exception) { }
        }
      }
      catch (Exception) { }
      return list;
    }
  }
}
