/*
 * Plain property classes for version information: VersionModel names the product, its file and
 * versions, when it started and its instance id, and nests AdditionalDetails, which holds
 * FileVersion entries for individual files.
 */
using System.Collections.Generic;

namespace Drarano.Core.ConfigLoader.Model
{

    public class AdditionalDetails
    {
        public List<FileVersion> fileVersion { get; set; }
    }

    public class FileVersion
    {
        public string file { get; set; }
        public string path { get; set; }
        public string fileVersion { get; set; }
        public string productVersion { get; set; }
        public string createdOn { get; set; }
        public string updatedOn { get; set; }
        /// <summary>
        /// The only numeric field; dates and versions are kept as strings.
        /// </summary>
        public long sizeInKbs { get; set; }
    }

    public class VersionModel
    {
        public string productName { get; set; }
        public string fileVersion { get; set; }
        public string productVersion { get; set; }
        public string file { get; set; }
        public string startedOn { get; set; }
        public string instanceId { get; set; }
        /// <summary>
        /// Null unless it is assigned.
        /// </summary>
        public AdditionalDetails additionalDetails { get; set; }
    }
}
