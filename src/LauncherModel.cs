/*
 * Records for a manifest's files, each identified by a SHA-256 hash and optionally split into
 * hashed byte chunks.
 */
using System.Collections.Generic;
namespace Obdatra.Launcher.Engine
{
    public sealed record Chunk(long Offset, int Size, string Sha256);
    public sealed record ManifestFile(string Path, long Size, string Sha256, bool Required, string ContentId, Chunk[]? Chunks)
    {
        /// <summary>
        /// With no listed chunks, yields one chunk covering the whole file from offset 0, using
        /// ContentId as its hash.
        /// </summary>
        public IEnumerable<Chunk> Components => Chunks ?? [new Chunk(0, (int)Size, ContentId)];
    }
}
