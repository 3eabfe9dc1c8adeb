using System;
using System.Collections.Generic;

namespace TelteZo.Core
{
    /// <summary>
    /// Represents metadata about a Trix package
    /// </summary>
    /// <param name="Name">Package name</param>
    /// <param name="Version">Package version</param>
    /// <param name="Entry">Entry point file</param>
    /// <param name="Sha256">SHA256 hash of the package file</param>
    /// <param name="Bytes">Size in bytes</param>
    /// <param name="Dependencies">Package dependencies</param>
    public sealed record PackageInfo(
        string Name,
        string Version,
        string Entry,
        string Sha256,
        long Bytes,
        IReadOnlyDictionary<string, PackageDependency> Dependencies)
    {
        /// <summary>
        /// Gets the unique identifier for this package (name@version)
        /// </summary>
        public string Id => $"{Name}@{Version}";
    }
}
