/*
 * Holds one scan target, a path and whether it names a file.
 */
namespace Services.SimpleFileScanner {
   public class SimpleFileScanRule {

      public string Path { get; set; }

      public bool IsFile { get; set; }
   }
}
