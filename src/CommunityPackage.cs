/*
 * Two immutable records describe a package, with its metadata and an optional thumbnail link, and
 * each of its files, with the file's URL, size, Sha256 string and destination.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace FenvaTra
{
    internal sealed record CommunityPackage(
        string Id,
        string Name,
        string Version,
        string Description,
        string Kind,
        Uri? Thumbnail,
        IReadOnlyList<CommunityFile> Files);

    internal sealed record CommunityFile(
        string Name,
        string Destination,
        Uri Url,
        long Size,
        string Sha256)
    {
        /// <summary>
        /// Joins Destination and Name with a colon, so Destination "mods" and Name "a.dll" give
        /// "mods:a.dll".
        /// </summary>
        public string OwnershipKey => $"{Destination}:{Name}";
    }
}
