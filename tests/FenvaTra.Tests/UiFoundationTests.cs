/*
 * Tests for the media cache, the thumbnail cache and the private temp folder, run against the Root
 * data directory from DataDirectoryTest. Being in the "DataDirectory" collection keeps xUnit from
 * running them in parallel with other tests in that collection.
 */
namespace FenvaTra.Tests;

[Collection("DataDirectory")]
public sealed class UiFoundationTests : DataDirectoryTest
{
    [Fact]
    public void MediaCacheTransactionReplacesTheFileOnlyWhileTheMarkerHoldsItsId()
    {
        string folder = Path.Combine(Root, "cache", "avatars");
        string path = Path.Combine(folder, "asset.bin");
        string marker = Path.Combine(Root, "media.commit");
        byte[] id = Guid.NewGuid().ToByteArray();
        Directory.CreateDirectory(Root);
        // The marker file holds the transaction id. A replacement proceeds only while its bytes
        // equal id.
        File.WriteAllBytes(marker, id);

        MediaCacheTransaction.ReplaceFileFromTemporary([1, 2, 3], path, marker, id);
        // A second call overwrites the file already in place.
        MediaCacheTransaction.ReplaceFileFromTemporary([4, 5, 6], path, marker, id);
        Assert.Equal([4, 5, 6], File.ReadAllBytes(path));

        // A marker holding a different id makes the call throw.
        File.WriteAllBytes(marker, Guid.NewGuid().ToByteArray());
        Assert.Throws<IOException>(() => MediaCacheTransaction.ReplaceFileFromTemporary([7], path, marker, id));
        File.Delete(marker);
        // A missing marker throws too, and the earlier contents stay.
        Assert.Throws<IOException>(() => MediaCacheTransaction.ReplaceFileFromTemporary([8], path, marker, id));
        Assert.Equal([4, 5, 6], File.ReadAllBytes(path));
        // No temporary file is left beside the asset.
        Assert.Equal(["asset.bin"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ThumbnailCacheMissesUntilStoredThenReturnsTheBytes()
    {
        var url = new Uri("https://media.example/previews/map.png");
        // Nothing stored yet for this URL, so the lookup returns null.
        Assert.Null(await ThumbnailCache.GetAsync(url));

        await ThumbnailCache.StoreAsync(url, [9, 8, 7]);
        Assert.Equal([9, 8, 7], await ThumbnailCache.GetAsync(url));
        // A different URL is a separate entry.
        Assert.Null(await ThumbnailCache.GetAsync(new Uri("https://media.example/previews/other.png")));
    }

    [Fact]
    public void PrivateTempDirectoryIsAnExistingFolderUnderDataDirectory()
    {
        string temp = AppInfo.PrivateTempDirectory;
        // The trailing separator stops a sibling folder whose name merely starts with Root from
        // passing.
        Assert.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, temp);
        Assert.True(Directory.Exists(temp));
    }
}
