/*
 * Plain holder pairing two string lists: existing files and generated files.
 */
using System.Collections.Generic;

namespace Services.DriveShredder {
    class DriveShredAnalyzeResult {
        public List<string> ExistingFiles { get; set; }
        public List<string> GeneratedFiles { get; set; }
    }
}
