/*
 * Moves files and streams to and from a file service in chunks, through static methods that
 * forward to one shared inner instance. That instance registers the file service plugins when it
 * is built, fetches the service for every chunk, and caches the upload chunk size read from
 * configuration. Uploads slice the source into chunks and pass the uri each upload returns on to
 * the next chunk. Downloads keep requesting from the last returned chunk's offset until it reaches
 * the file size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorlenia.Tng.Core;
using Lorlenia.Tng.Customizations.Properties;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    internal static class FileServiceHelper
    {
        /// <summary>
        /// The static initializer creates this instance once, so plugin registration in its
        /// constructor runs once per application domain.
        /// </summary>
        private static readonly FileServiceHelperInternal instance = new FileServiceHelperInternal();

        internal static string UploadFile(string path)
        {
            return instance.UploadFile(path);
        }

        internal static void DeleteFile(string fileUri)
        {
            instance.DeleteFile(fileUri);
        }

        internal static Stream DownloadFile(string fileUri)
        {
            return instance.DownloadFile(fileUri);
        }

        internal static List<FileChunk> DownloadFileAsChunks(string fileUri)
        {
            return instance.DownloadFileAsChunks(fileUri);
        }

        internal static string UploadStream(Stream stream, string extension)
        {
            return instance.UploadStream(stream, extension);
        }

        private class FileServiceHelperInternal
        {
            /// <summary>
            /// Zero means the size has not been read yet; the getter fills it on first use.
            /// </summary>
            private long _chunkSize = 0;
            private const string FILESERVICE_ASSEMBLY = "Lorlenia.Tng.Service.FileService.dll";
            private const string FILESERVICE_ASSEMBLY_SECTION = "Lorlenia.Tng.Installer";
            private const string FILESERVICE_ASSEMBLY_SETTING = "FileServiceAssembly";
            private const string FILESERVICE_PLUGIN = "Tng/Service/FileService";
            private const string FILESERVICE_SECTION = "Lorlenia.Tng.Service.FileService";
            private const string CHUNK_SETTING = "ChunkSize";

            internal FileServiceHelperInternal()
            {
                ServiceProvider.InsertPluginsFromAssembly(FILESERVICE_ASSEMBLY);
            }

            private long UploadChunkSize
            {
                get
                {
                    if (this._chunkSize == 0)
                    {
                        // A missing or non-numeric setting falls back to
                        // FileChunk.DefaultChunkSize.
                        if (!long.TryParse(SystemConfiguration.GetSetting(FILESERVICE_SECTION, CHUNK_SETTING), out this._chunkSize))
                            this._chunkSize = FileChunk.DefaultChunkSize;
                    }

                    return this._chunkSize;
                }
            }

            internal string UploadFile(string path)
            {
                FileInfo fi = new FileInfo(path);
                string fileUri = String.Empty;

                using (FileStream stream = fi.OpenRead())
                {
                    long chunkSize = this.UploadChunkSize;
                    long fileSize = stream.Length;
                    long offset = 0;
                    FileChunk chunk = new FileChunk(fileUri, fi.Extension, fileSize);

                    while (offset < fileSize)
                    {
                        // The last chunk shrinks to the bytes that remain. With a chunk size of
                        // 100 and a 250-byte file, the uploads cover offsets 0, 100 and 200 with
                        // sizes 100, 100 and 50.
                        chunkSize = Math.Min(chunkSize, fileSize - offset);

                        if (chunkSize != chunk.Size)
                            chunk.Size = Convert.ToInt32(chunkSize);

                        chunk.Offset = offset;
                        // The offset advances by the bytes actually read, so a short read produces
                        // another chunk from the new position.
                        offset += stream.Read(chunk.Data, 0, chunk.Size);

                        IFileService service = this.GetFileService();
                        // The returned uri is stored on the chunk, so each later upload carries
                        // the uri the previous one produced, and the last uri is the result.
                        chunk.FileUri = service.Upload(chunk);
                    }

                    fileUri = chunk.FileUri;
                }

                return fileUri;
            }

            internal void DeleteFile(string fileUri)
            {
                this.GetFileService().Delete(fileUri);
            }

            internal Stream DownloadFile(string fileUri)
            {
                MemoryStream stream = new MemoryStream();

                FileChunk chunk = new FileChunk(fileUri, String.Empty, 0);

                // At least one request is made. The loop ends once the returned chunk's offset is
                // no longer below its file size.
                do
                {
                    // Each request starts at the previously returned chunk's offset; the first
                    // request uses the offset of a newly built chunk.
                    chunk = this.GetFileService().Download(fileUri, chunk.Offset);
                    stream.Write(chunk.Data, 0, chunk.Size);
                } while (chunk.Offset < chunk.FileSize);

                return stream;
            }

            internal List<FileChunk> DownloadFileAsChunks(string fileUri)
            {
                List<FileChunk> chunks = new List<FileChunk>();
                FileChunk chunk = new FileChunk(fileUri, String.Empty, 0);

                do
                {
                    // Each downloaded chunk is kept as returned and in order, instead of being
                    // copied into a stream.
                    chunk = this.GetFileService().Download(fileUri, chunk.Offset);
                    chunks.Add(chunk);
                } while (chunk.Offset < chunk.FileSize);

                return chunks;
            }

            internal string UploadStream(Stream stream, string extension)
            {
                string fileUri = String.Empty;
                // Slices the same way as a file upload, but the size comes from the stream's
                // Length and reading starts at the stream's current position.
                long chunkSize = this.UploadChunkSize;
                long fileSize = stream.Length;
                long offset = 0;
                FileChunk chunk = new FileChunk(fileUri, extension, fileSize);

                while (offset < fileSize)
                {
                    chunkSize = Math.Min(chunkSize, fileSize - offset);

                    if (chunkSize != chunk.Size)
                        chunk.Size = Convert.ToInt32(chunkSize);

                    chunk.Offset = offset;
                    offset += stream.Read(chunk.Data, 0, chunk.Size);

                    IFileService service = this.GetFileService();
                    chunk.FileUri = service.Upload(chunk);
                }

                return chunk.FileUri;
            }

            private IFileService GetFileService()
            {
                return ServiceProvider.GetService<IFileService>(FILESERVICE_ASSEMBLY, FILESERVICE_PLUGIN, FILESERVICE_ASSEMBLY_SECTION, FILESERVICE_ASSEMBLY_SETTING);
            }
        }
    }
}
