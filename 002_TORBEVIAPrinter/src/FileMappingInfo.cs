using System.Collections.Generic;

namespace TORBEVIA.Printer
{
    public class FileMappingInfo
    {
        /// <summary>
        /// Path steps of the file inside the extracted driver package.
        /// </summary>
        public List<string> SourcePathSteps { get; set; }

        /// <summary>
        /// Key of the target folder (see Helpers.GetTargetPathByKey); null for a file used only
        /// from the extraction folder.
        /// </summary>
        public string TargetDirKey { get; set; }
    }
}
