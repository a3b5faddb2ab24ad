/*
 * YAML for every file the plug-in keeps (rebirth receipts, manifests, delivery receipts and
 * bundles), with one convention throughout: members by their own names, nulls left out, no
 * aliases. Also the rules that every manifest keeps, and a bundle's gzip form: written for the
 * store, and read back from a received archive only once its digest and expanded size pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using YamlDotNet.Serialization;

namespace ZoneSavior
{
    internal static class ZoneBundleSerialization
    {
        private static readonly ISerializer Serializer = new SerializerBuilder()
            .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
            .DisableAliases()
            .WithQuotingNecessaryStrings()
            .Build();
        private static readonly IDeserializer Deserializer = new DeserializerBuilder().Build();
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal static string Serialize(object value) => Serializer.Serialize(value);

        internal static T Deserialize<T>(string text) =>
            Deserializer.Deserialize<T>(text) ?? throw new InvalidDataException("The YAML document is empty.");

        /// <summary>
        /// A manifest needs a tag that is a safe path segment, and entries that each have a bundle
        /// file name (a bare name, which no other entry uses) and a zone. A received manifest must
        /// also keep the rules of a projection.
        /// </summary>
        internal static void ValidateManifest(ZoneBundleManifest manifest)
        {
            if (manifest == null || string.IsNullOrEmpty(manifest.Tag) ||
                ZoneSaviorPaths.SanitizePathSegment(manifest.Tag) != manifest.Tag || manifest.Bundles == null)
                throw new InvalidDataException("Archive manifest has no valid tag or bundle list.");
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in manifest.Bundles)
                if (entry == null || !ReceivedZoneArchives.IsBundleFileName(entry.File) || !names.Add(entry.File) || entry.Zone == null)
                    throw new InvalidDataException("Archive manifest entry needs its own bundle file name and a zone.");
            if (manifest.IsReceived) ReceivedZoneArchives.ValidateProjection(manifest);
        }

        /// <summary>
        /// The bundle as YAML in gzip, the bytes of its file.
        /// </summary>
        internal static byte[] EncodeBundle(ZoneBundleFile bundle)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                gzip.Write(Utf8.GetBytes(Serialize(bundle)));
            return output.ToArray();
        }

        /// <summary>
        /// Reads a bundle whose file must have the given SHA-256 (lowercase hex). Its expanded
        /// bytes come off the budget, and it throws before the budget would fall below zero.
        /// </summary>
        internal static ZoneBundleFile LoadReceivedBundle(string path, string sha256, ref long budget)
        {
            var bytes = File.ReadAllBytes(path);
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), sha256, StringComparison.Ordinal))
                throw new InvalidDataException("Bundle '" + Path.GetFileName(path) + "' failed SHA-256 verification.");
            using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var text = new MemoryStream();
            var buffer = new byte[81920];
            for (int read; (read = gzip.Read(buffer, 0, buffer.Length)) > 0;)
            {
                if (read > budget) throw new InvalidDataException("Received archive expands beyond its size limit.");
                budget -= read;
                text.Write(buffer, 0, read);
            }
            return Deserialize<ZoneBundleFile>(Utf8.GetString(text.GetBuffer(), 0, (int)text.Length));
        }
    }
}
